/*
 * Logger settings built in App.OnStartup with the resolved log folder, either the AgentLogs
 * default or calterio.log.dir; the application name is fixed to HealthMonitor.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace DotNetAgent.HealthMonitor.Model
{
    public class AgentLoggerConfig : ILoggerConfig
    {

        public AgentLoggerConfig(string logDefaultPath)
        {
            this.LogDefaultPath = logDefaultPath;
            this.ApplicationName = "HealthMonitor";
        }

        public string LogDefaultPath { get; private set; }

        public string ApplicationName { get; private set; }
    }
}
