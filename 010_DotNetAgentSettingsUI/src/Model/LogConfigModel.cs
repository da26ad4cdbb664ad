/*
 * Holds the agent's log settings, copied from a DotNetAgentConfig through the base class. The
 * parameterless constructor passes null, which selects defaults instead: logging enabled, level
 * CRITICAL and an empty log directory.
 */
using System;
using System.Linq;
using DotNetAgent.Config;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.SettingsUI.Model
{
    public class LogConfigModel : SubConfigModel, IAgentLogConfig
    {
        public LogConfigModel() : this(null) { }

        public LogConfigModel(DotNetAgentConfig config) : base(config) { Initialize(); }
        /// <summary>
        /// Initialize the model from the agent configuration, or with defaults when there is none.
        /// </summary>
        protected override void Initialize()
        {
            // configModel comes from the SubConfigModel base, which the constructor fills before
            // Initialize runs.
            if (configModel != null)
            {
                EnableLogs = configModel.EnableLogs;
                LogDir = configModel.LogDir;
                LogLevel = configModel.LogLevel;
               
            }
            else
            {
                EnableLogs = true;
                LogLevel = "CRITICAL";
                LogDir = "";
            }
        }
       
        /* Log Information */
        public  String LogLevel { get; set; }
        public String LogDir { get; set; }
        public Boolean EnableLogs { get; set; }

    }
}
