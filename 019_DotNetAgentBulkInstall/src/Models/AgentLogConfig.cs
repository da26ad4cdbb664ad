/*
 * Supplies an IAgentLogConfig with logging on, level DEBUG and an empty LogDir, all set in the
 * constructor and changeable afterwards.
 */
namespace DotNetAgent.BulkInstall.Models
{
    using WelreRel.DotNetAgent.BasicTypes.Logging;

    public class AgentLogConfig : IAgentLogConfig
    {
        public AgentLogConfig()
        {
            Initialize();
        }

        private void Initialize()
        {
            EnableLogs = true;
            LogLevel = "DEBUG";
            LogDir = "";
        }
        #region IAgentLogConfig Members

        public string LogLevel
        {
            get;
            set;
        }

        public string LogDir
        {
            get;
            set;
        }

        public bool EnableLogs
        {
            get;
            set;
        }

        #endregion
    }
}
