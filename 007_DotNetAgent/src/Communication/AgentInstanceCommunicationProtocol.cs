/*
 * Builds request payloads for an agent instance and keeps its identity file in a per-instance
 * folder. Initialize creates that folder under the agent path, attaches an AgentInstanceInfo to
 * the info file inside it, and subscribes to the response manager's config-update event. The event
 * handler applies the server config and then retunes the logger from the previous and current
 * agent config. CreateData turns the data handed to a send into its JSON string.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Communication
{
    public class AgentInstanceCommunicationProtocol : HttpCommunicationProtocol, IAgentInstanceCommunicationProtocol
    {
        readonly ApplicationType applicationType;
        readonly string applicationName;

        public AgentInstanceCommunicationProtocol(IConfigurationManager configManager, string instanceName, bool autoInitialize, ApplicationType applicationType, string applicationName) : base(configManager)
        {
            this.applicationType = applicationType;
            this.applicationName = applicationName;
            // Passing false leaves Initialize to the caller; until it runs, this class neither
            // sets up the info file nor handles config updates.
            if (autoInitialize)
            {
                Initialize(instanceName);
            }
        }

        public override void Initialize(string instanceName)
        {            
            string agentFolderPath = AgentUtility.GetDotNetAgentPath();
            string instanceFolderPath = Path.Combine(agentFolderPath, instanceName);

            if (!Directory.Exists(instanceFolderPath))
                Directory.CreateDirectory(instanceFolderPath);

            string fileName = Path.Combine(instanceFolderPath, "calterio.net.info");

            AgentInstanceInfo = new AgentInstanceInfo(string.Empty, fileName);
            // ResponseManager must already be set when this runs. Each call adds another
            // subscription, so a second Initialize would apply every update twice.
            ResponseManager.ConfigUpdated += ResponseManager_ConfigUpdated;
        }

        private void ResponseManager_ConfigUpdated(object sender, ConfigUpdateEventArgs e)
        {
            // The server table is applied first so that the logger can compare the config from
            // before this update with the one it produced.
            ConfigManager.UpdateConfigFromServer(e.CustomConfigTable);
            ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(ConfigManager.GetPrevConfig<IAgentConfig>(),
                ConfigManager.GetCurrentConfig<IAgentConfig>());
        }
        public override string CreateData(string operation, object data)
        {
            string jsonData = string.Empty;
            // Null data, and any type other than a string or a writer list, yields an empty
            // string.
            if (data != null)
            {
                if (data is string)
                {
                    if (string.IsNullOrEmpty(data.ToString()))
                    {
                        // An empty string still produces a report: the last reported time, the
                        // current time and an empty list.
                        jsonData = JSONAdaptor.JSONFormatter.Instance.ToJSON(new List<object>() { LastReportedTime, CurrMilliSeconds, new ArrayList() });
                    }
                    else
                        jsonData = data.ToString();
                }
                else if (data is List<IProtocolWriter>)
                {                    
                    jsonData = base.CreateData(operation, data);
                }
            }
            return jsonData;
        }
    }
}
