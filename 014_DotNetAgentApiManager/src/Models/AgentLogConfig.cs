/*
 * Supplies default agent logging settings through the logging interface: logs enabled at DEBUG
 * level, with an empty log directory, each of which callers may override through the setters.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace DotNetAgent.Api.Manager.Models
{
    public class AgentLogConfig : IAgentLogConfig
    {
        public AgentLogConfig()
        {
            Initialize();
        }

        private void Initialize()
        {
            this.EnableLogs = true;
            this.LogLevel = "DEBUG";
            this.LogDir = "";
        }

        public string LogLevel { get; set; }

        public string LogDir { get; set; }

        public bool EnableLogs { get; set; }
    }
}
