/*
 * Holds three logging settings (whether logging is on, the level name and the log directory) as
 * settable properties, filled from the constant defaults below when the object is built. Program
 * passes a fresh instance to the logger bootstrapper.
 */
#region NameSpaces

using WelreRel.DotNetAgent.BasicTypes.Logging;
using System;

#endregion NameSpaces

namespace DotNetAgent.TrayIcon.LoggerConfig
{
    /// <summary>
    /// Provides configuration variables, functions related to Logger.
    /// </summary>
    public class AgentLogConfig : IAgentLogConfig
    {
        #region Initialize Defaults

        private const bool ENABLE_LOGS_DV = true;
        private const string LOG_LEVEL_DV = "DEBUG";
        private const string LOG_DIR_DV = "";

        #endregion Initialize Defaults

        #region Constructor

        /// <summary>
        /// Initialize the AgentLogConfig Object
        /// </summary>
        public AgentLogConfig()
        {
            this.Initialize();
        }

        /// <summary>
        /// Only the constructor calls this. The setters are public, so a caller can still replace
        /// these defaults after construction.
        /// </summary>
        private void Initialize()
        {
            this.EnableLogs = ENABLE_LOGS_DV;
            this.LogLevel = LOG_LEVEL_DV;
            this.LogDir = LOG_DIR_DV;
        }

        #endregion Constructor

        #region Public Properties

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

        #endregion Public Properties
    }
}
