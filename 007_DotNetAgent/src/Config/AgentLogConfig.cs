/*
 * Loads the agent's logging settings (level, folder, on/off) from a property file when the
 * instance is built. Defaults "CRITICAL", an empty folder and logging enabled apply when the file
 * or a key is missing.
 */
using DotNetAgent.Util;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Config {
    public class AgentLogConfig : IAgentLogConfig {

        public bool IsInitialized { get; private set; }

        private PropertyFileReader agentConfigProp =null;
        private string confFile = string.Empty;
        public AgentLogConfig(string confFile) {
            this.confFile = confFile;
            Initialize();
        }
        /// <summary>
        /// Public, so it can be called again to reload. A file that later disappears keeps the
        /// earlier reader and its values. IsInitialized, once true, is never reset.
        /// </summary>
        public void Initialize()
        {
            if (!string.IsNullOrEmpty(confFile) && File.Exists(confFile))
            {
                agentConfigProp = PropertyFileReader.ReadFromFile(confFile);
                IsInitialized = true;
            }
            // Reached when no file was read, so the empty property set makes each getter below
            // return its default.
            if (agentConfigProp == null) agentConfigProp = new PropertyFileReader(new StringDictionary());
            LogLevel = agentConfigProp.GetStringProperty("calterio.log.level", "CRITICAL");
            LogDir = agentConfigProp.GetStringProperty("calterio.log.dir", "");
            EnableLogs = agentConfigProp.GetBooleanProperty("enable.logs", true);
           }
        /// <summary>
        /// define logging levels
        /// </summary>
        public string LogLevel { get; private set; }
        /// <summary>
        /// Gives log folder
        /// </summary>
        public string LogDir { get; private set; }
        /// <summary>
        /// to enable logging status
        /// </summary>
        public bool EnableLogs { get; private set; }
    }
}
