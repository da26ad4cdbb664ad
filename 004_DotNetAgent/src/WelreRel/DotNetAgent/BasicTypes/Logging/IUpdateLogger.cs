namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    public interface IUpdateLogger
    {
        /// <summary>
        /// Applies current when its level or switch differs from previous.
        /// </summary>
        void UpdateLogLevel(IAgentLogConfig previous, IAgentLogConfig current);

        void UpdateLogLevel(string logLevel);
    }
}
