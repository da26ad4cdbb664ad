/*
 * Log settings passed to the logger in App.OnStartup: logging is always on, the level is fixed at
 * INFO, and LogDir is kept as given, which App passes as string.Empty.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace DotNetAgent.HealthMonitor.Model
{
    class AgentLogConfig : IAgentLogConfig
    {
        public AgentLogConfig(string logDir)
        {
            this.EnableLogs = true;
            this.LogDir = logDir;
            this.LogLevel = "INFO";
        }

        public bool EnableLogs { get; private set; }
        public string LogDir { get; private set; }
        public string LogLevel { get; private set; }
    }
}
