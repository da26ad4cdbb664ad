using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    /// Start-up calls of the agent logger: choose the framework, then point it at a file and a level.
    /// </summary>
    public static class AgentLoggerBootStrapper
    {
        public static void InitializeLogger(eLoggerFramework loggerFramework)
        {
            AgentLogger.Instance.LoggerFramework = loggerFramework;
        }

        public static void ConfigureLogger(AgentLogger logger, ILoggerConfig loggerConfig, IAgentLogConfig logConfig)
        {
            logger.Configure(loggerConfig, logConfig);
        }
    }
}
