namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    /// <summary>
    /// Folder used when IAgentLogConfig.LogDir is empty, and the application name that names the log file.
    /// </summary>
    public interface ILoggerConfig
    {
        string LogDefaultPath { get; }

        string ApplicationName { get; }
    }
}
