namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    /// The framework that writes the agent logs.
    /// </summary>
    public enum eLoggerFramework
    {
        log4net
    }
}
