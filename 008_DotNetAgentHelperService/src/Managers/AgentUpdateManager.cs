/*
 * Polls a remote endpoint for agent updates and hands any update it announces to an updater
 * service manager. The constructor resolves the host name and prepares the updater manager and the
 * update-status file. CheckUpdate runs once per interval: it builds a JSON request with host and
 * status details, sends it through Connect and reads the returned table. An update offer leads to
 * ScheduleUpdate, which records status, merges the reply into configuration and schedules the
 * update, while a cancellation flag cancels a pending update.
 */
using System;
using DotNetAgent.Updater.Services;

using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor;
namespace DotNetAgent.HelperService.Managers
{
    /// <summary>
    /// Represents the agent update manager class
    /// </summary>
    public class AgentUpdateManager: HelperBaseManager
    {
        IConfigurationManager configManager = null;
        /// <summary>
        /// Filled by GetAgentHostTypeAndName in Initialize and sent as hostname in every request.
        /// </summary>
        private string hostName = null;
        UpdaterServiceManager updaterServiceManager = null;
        BasicTypes.IUpdateInfo updateInfo = null;
        public AgentUpdateManager(IConfigurationManager configManager)
        {
            this.configManager = configManager;
            Initialize();
        }

        private void Initialize()
        {
            string instanceId;
            bool isWebApp = false;
            bool isCoreApp = false;
            AgentUtility.GetAgentHostTypeAndName(out isCoreApp, out instanceId, out hostName, out isWebApp);
            var dotNetAgentPath = AgentUtility.GetDotNetAgentPath();

            updaterServiceManager = new UpdaterServiceManager();
            // The updater manager is set up once here; ScheduleUpdate returns early if it is null.
            updaterServiceManager.InitializeService(configManager);
            // Tracks update status at the path from GetUpdateInfoPath; ScheduleUpdate marks it
            // CALLED_FOR_UPDATE before scheduling.
            updateInfo = new UpdateInfo(AgentUtility.GetUpdateInfoPath());
        }

        public void CheckUpdate(object state)
        {
            try
            {
                IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
                System.Collections.Hashtable collectorData = new System.Collections.Hashtable();
                collectorData["type"] = ApplicationType.DOTNET_CONFIG.ToString();
                string payLoad = GetUpdateRequestPayload(collectorData);
                // Connect is inherited from HelperBaseManager; a null result ends this pass with
                // nothing done.
                object  result = Connect(agentConfig, payLoad);
                if (result == null)
                    return;
                // A non-null result that is not a Hashtable throws here, and the catch below logs
                // it.
                var data = (System.Collections.Hashtable) result;
                if (data != null)
                {
                    // Either key is enough to schedule. The instance id comes from the same table
                    // and is null when that key is absent, since a Hashtable returns null for a
                    // missing key.
                    if (data.ContainsKey("agent_update_available") || data.ContainsKey("iis.download.path"))
                    {
                        var instanceId = (string)data["instance.id"];
                        BasicTypes.Config.UpdateEventArgs updateArgs = new BasicTypes.Config.UpdateEventArgs(data);
                        ScheduleUpdate(instanceId, updateArgs.Data);
                    }

                    // This is checked apart from the update keys, so a reply carrying both
                    // schedules an update and then cancels it in the same pass.
                    if (data.ContainsKey("agent_update_cancelled"))
                    {
                        if (updaterServiceManager != null)
                        {
                            updaterServiceManager.CancelUpdate();
                        }
                    }
                }             
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        private void ScheduleUpdate(string instanceId, System.Collections.Hashtable updateData)
        {
            if (updaterServiceManager == null)
                return;

            AgentLogger.Instance.Log.Info("Scheduling the agent updater task.");
            try
            {
                updaterServiceManager.SetInstanceId(instanceId);
                // Sets TLS 1.2 for the whole process, not only for this update, because
                // ServicePointManager settings are global.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                updateInfo.SetStatus((int)BasicTypes.UpdateStatus.UpdateStatusCodes.CALLED_FOR_UPDATE);
                // The reply data is merged into the configuration first, so the IUpdaterConfig
                // read on the next line is taken after the merge.
                configManager.UpdateConfiguration(updateData);
                var updaterConfig = configManager.GetCurrentConfig<IUpdaterConfig>();
                updaterServiceManager.ScheduleUpdate(updateData, updaterConfig, configManager);
                // Status is reported after scheduling, with the status object already set to
                // CALLED_FOR_UPDATE.
                updaterServiceManager.UpdateStatus(updateInfo);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in ScheduleUpdate : {0}",ex);
            }
        }

        private string GetUpdateRequestPayload(System.Collections.Hashtable collectorData)
        {
            string payloadString = string.Empty;
            try
            {
                System.Collections.Hashtable payload = new System.Collections.Hashtable();
                System.Collections.Hashtable miscInfo = GetMiscInfo();
                payload.Add("misc_info", miscInfo);
                // This local Hashtable hides the updateInfo field inside this method.
                System.Collections.Hashtable updateInfo = GetAgentUpdateInfo();

                payload.Add("agent_update_info", updateInfo);


                // Produces
                // {"misc_info":{"application.type":...,"hostname":...},"agent_update_info":{"data":{"status-code":"AGENT_REQUEST"},"result":true}};
                // Hashtable keys have no fixed order in the output.
                payloadString = JSONFormatter.Instance.ToJSON(payload);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in GetConnectInfoPayload : {0}" , ex);
            }
            // Returns an empty string if building or serialising the payload fails.
            return payloadString;
        }

        private System.Collections.Hashtable GetMiscInfo()
        {
            System.Collections.Hashtable payload = new System.Collections.Hashtable();
            payload.Add("application.type", ApplicationType.DOTNET_CONFIG.ToString());
            payload.Add("hostname", hostName);
            return payload;
        }

        private System.Collections.Hashtable GetAgentUpdateInfo()
        {
            System.Collections.Hashtable data = new System.Collections.Hashtable();
            data.Add("status-code", "AGENT_REQUEST");

            System.Collections.Hashtable payload = new System.Collections.Hashtable();
            payload.Add("data", data);
            payload.Add("result", true);
            return payload;
        }
    }
}
