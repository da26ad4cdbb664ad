namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    /// <summary>
    /// Level, folder and on/off switch of the agent log, as the parts' configuration classes give them.
    /// </summary>
    public interface IAgentLogConfig
    {
        string LogLevel { get; }

        string LogDir { get; }

        bool EnableLogs { get; }
    }
}
