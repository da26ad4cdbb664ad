/*
 * Hosts one WCF service object that keeps a map of per-application agent instance managers, keyed
 * by "name#applicationType". InitializeService must run first. It builds the map, the service
 * configuration manager and the logger, fixes the proxy password, starts the updater, restores
 * managers from instance folders on disk, and starts a background scheduler thread. IPC calls look
 * up the caller's manager in the map and return JSON whose "result" and "response-code" entries
 * come from that manager's communication status; some statuses also shut the manager down and
 * remove it. The scheduler loop refreshes configuration, recycles app pools when the app filter
 * changes, and runs each initialized manager. Manager events drive update scheduling and push
 * collector settings to every manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.AgentService.AgentManager;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Communication;
using DotNetAgent.Config;
using DotNetAgent.Updater.Services;
using DotNetAgent.Util;
using WebServerManager.Util;
using System.IO;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.AgentService
{
    /// <summary>
    /// With InstanceContextMode.Single, one object serves every client call, so AgentMap and
    /// serviceConfigManager are shared by all IPC calls, the scheduler thread and the thread-pool
    /// work items queued below. IncludeExceptionDetailInFaults sends exception details back to
    /// clients in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DotNetAgentInstanceService : IDotNetAgentService, IJobExecuter, IThreadAliveReporter, IAgentContainer
    {
        /// <summary>
        /// Loop condition of Execute. InitializeService sets it to true before the scheduler
        /// starts. Setting it to false ends the loop once the current pass and its sleep finish.
        /// </summary>
        public bool IsAlive { get; set; }

        public string ConfigFile { get; private set; }

        public bool IsConnectionSucessful { get; private set; }

        public bool CanExecute
        {
            get { return true; }
        }

        private Thread scheduler;

        /// <summary>
        /// 15000 ms, so 15 seconds. Execute sleeps this long once, before its first pass.
        /// </summary>
        private readonly TimeSpan initialDelay = new TimeSpan(0, 0, 0, 0, 15000);

        /// <summary>
        /// Keys come from GetApplicationFullName, except in CheckConfiguration, which takes the key
        /// from the caller. Values are the managers that started up initialized and have not been
        /// removed.
        /// </summary>
        public Dictionary<string, IAgentInstanceManager> AgentMap { get;  private set; }

        private IConfigurationManager serviceConfigManager;

        private UpdaterServiceManager updaterService;

        /// <summary>
        /// Falls back to 100 when there is no config manager or no agent config. InitializeService
        /// reads this before it creates serviceConfigManager, so the map's initial capacity is
        /// always 100.
        /// </summary>
        public int MaxMonitors
        {
            get
            {
                if (serviceConfigManager != null && serviceConfigManager.GetCurrentConfig<IAgentConfig>() != null)
                {
                    return serviceConfigManager.GetCurrentConfig<IAgentConfig>().MaxMonitors;
                }

                return 100;
            }
        }

        /// <summary>
        /// Does nothing. AgentMap and serviceConfigManager stay null until InitializeService runs.
        /// </summary>
        public DotNetAgentInstanceService()
        {
        }

        /// <summary>
        /// Registers an application for monitoring. A skipped web app, or a new key once the map
        /// holds MaxMonitors entries, gets result false and code 900. Otherwise a manager is
        /// created or reused and result is true. If anything throws, the response has no result
        /// entry and an empty InstanceId.
        /// </summary>
        public ServiceResult StartAgentService(AgentIdentifier agentId)
        {
            Dictionary<string, object> responseTable = new Dictionary<string, object>();
            ServiceResult response = new ServiceResult();
            string instanceId = string.Empty;

            try
            {
                // Refreshes first, so that the filter, skip list and MaxMonitors checked below
                // reflect the current configuration file.
                serviceConfigManager.RefreshConfiguration();

                // Only logs the condition; registration continues anyway.
                if (!serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter)
                {
                    AgentLogger.Instance.Log.CriticalError("Multimonitor is enabled, but App Filters is not used. Behaviour is undefined.");
                }

                if (CanSkipApplication(agentId))
                {
                    AgentLogger.Instance.Log.DebugFormat("AgentService for {0}, {1} skipping..", agentId.Name, agentId.Name);
                    responseTable["result"] = false;
                    responseTable["response-code"] = 900;
                    response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
                    return response;
                }

                // The limit applies only to keys not yet in the map. With MaxMonitors 100 and 100
                // entries, an app already registered as "Shop#80" passes, while a new "Other#80"
                // is rejected.
                if (AgentMap.Count >= MaxMonitors && !AgentMap.ContainsKey(GetApplicationFullName(agentId.Name, agentId.ApplicationType)))
                {
                    AgentLogger.Instance.Log.WarnFormat("Agent handling capacity exceeded. {0} with id {1} will not be sent to collector..", agentId.Name, agentId.Name);

                    responseTable["result"] = false;
                    responseTable["response-code"] = 900;
                    response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
                    return response;
                }

                // The bool result is ignored. When the manager does not initialize, result is
                // still true, but instanceId stays empty and nothing is stored in the map.
                CreateAgentInstanceManager(agentId, out instanceId);
                responseTable["result"] = true;
                
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while adding to map in start service. {0}", exception.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", exception.StackTrace);
            }

            response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
            response.InstanceId = instanceId;
            return response;
        }

        /// <summary>
        /// Only w3wp worker processes are checked against the filter's skip list; every other
        /// process is reported as not skipped. Any exception also yields false.
        /// </summary>
        private bool CanSkipApplication(AgentIdentifier agentId)
        {
            bool canSkipApp = false;

            try
            {
                if (IsWebApp(agentId.ProcessId))
                {
                    canSkipApp = serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().IsSkipApplication(agentId.Name);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }

            return canSkipApp;
        }

        /// <summary>
        /// Matches the lower-cased process name against "w3wp". GetProcessById throws when no
        /// process with that id is running; the exception is logged and the method returns false.
        /// </summary>
        private bool IsWebApp(int processId)
        {
            bool isWebApp = false;

            try
            {
                Process process = Process.GetProcessById(processId);

                if (process != null && process.ProcessName.ToLower() == "w3wp")
                {
                    isWebApp = true;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }

            return isWebApp;
        }

        /// <summary>
        /// Handles a periodic agent report. A skipped app returns result false and code 900 before
        /// the try block. Otherwise the manager's InstanceId is copied into the identifier and the
        /// result, and the identifier is handed to the manager. The manager's response data is then
        /// extended by SendResponse with status entries. When no manager exists, an empty table
        /// goes to SendResponse, which sets result false and code 900.
        /// </summary>
        public ServiceResult SendAgentId(AgentIdentifier agentId)
        {
            Hashtable responseTable = new Hashtable();
            ServiceResult serviceResult = new ServiceResult();

            if (CanSkipApplication(agentId))
            {
                responseTable["result"] = false;
                responseTable["response-code"] = 900;
                serviceResult.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
                return serviceResult;
            }

            try
            {
                AgentLogger.Instance.Log.Info("Sending data for " + agentId.Name);

                // Raw StringData is logged only when ProtectedDebugMode is on.
                if (serviceConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
                {
                    AgentLogger.Instance.Log.DebugFormat("SendAgentId {0}, {1}:{2};", agentId.Name, agentId.InstanceId,
                        agentId.StringData);
                }

                IAgentInstanceManager instanceManager = GetAgentInstanceManager(GetApplicationFullName(agentId.Name, agentId.ApplicationType));
                Hashtable responseMap = new Hashtable();

                if (instanceManager != null)
                {
                    agentId.InstanceId = instanceManager.InstanceId;
                    serviceResult.InstanceId = instanceManager.InstanceId;

                    AgentLogger.Instance.Log.InfoFormat("InstanceId is present : {0}", instanceManager.InstanceId);

                    // Only logs the inconsistency; the update still goes to the manager.
                    if (string.IsNullOrEmpty(instanceManager.InstanceId))
                    {
                        AgentLogger.Instance.Log.CriticalError("InstanceId is null but map entry exist in service container for " + agentId.Name);
                    }

                    instanceManager.UpdateAgentIdentifier(agentId);
                    responseMap = instanceManager.GetResponseData();
                }
                // SendResponse may shut down and remove this manager, depending on its
                // communication status.
                serviceResult.ResultData = SendResponse(responseMap, GetApplicationFullName(agentId.Name, agentId.ApplicationType));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing sendagentid.. {0}, {1}", e.Message,
                    e.StackTrace.ToString());
            }

            return serviceResult;
        }

        /// <summary>
        /// Shuts down the manager and drops it from the map; unknown keys are ignored apart from
        /// the map removal.
        /// </summary>
        public void StopAgentService(AgentIdentifier agentId)
        {
            RemoveAgentInstanceManager(GetApplicationFullName(agentId.Name, agentId.ApplicationType));
        }

        /// <summary>
        /// Unlike the other entry points, agentName is used as the map key unchanged, so callers
        /// must pass the full "name#type" key. Changed config maps are reported once, and then both
        /// modified flags are cleared. For example, the first call after an app-specific change
        /// includes custom_config_info; a second call with no new change omits it.
        /// </summary>
        public ServiceResult CheckConfiguration(string agentName)
        {
            ServiceResult serviceResult = new ServiceResult();
            Hashtable responseTable = new Hashtable();

            try
            {
                IAgentInstanceManager instanceManager = null;
                AgentMap.TryGetValue(agentName, out instanceManager);

                if (instanceManager != null)
                {
                    instanceManager.ConfigManager.RefreshConfiguration();

                    if (instanceManager.ConfigManager.IsAppSpecificConfigModified)
                    {
                        responseTable["custom_config_info"] = instanceManager.ConfigManager.GetConfigMap();
                    }

                    if (instanceManager.ConfigManager.IsTransactionSpecificConfigModified)
                    {
                        responseTable["transaction_specific_config"] = instanceManager.ConfigManager.GetTransactionSpecificConfigMap();
                    }

                    instanceManager.ConfigManager.SetAppSpecificConfigModified(false);
                    instanceManager.ConfigManager.SetTransactionSpecificConfigModified(false);

                    serviceResult.InstanceId = instanceManager.InstanceId;
                }
                else
                {
                    AgentLogger.Instance.Log.WarnFormat("AgentInstanceManager is null for {0} in CheckConfiguration", agentName);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing check configuration.. {0}, {1}", e.Message,
                    e.StackTrace.ToString());
                // This false value can be overwritten by SendResponse below, because
                // CommunicationStatus rewrites "result" for most status types.
                responseTable["result"] = false;
            }
            // Runs on both success and failure, so the caller always gets a status-based result.
            serviceResult.ResultData = SendResponse(responseTable, agentName);
            return serviceResult;
        }

        /// <summary>
        /// Order matters. The map and config manager must exist before the logger is configured
        /// from the service config, before managers are restored and before the scheduler reads
        /// them. ScheduleCommunication(this) runs this object's Execute on the scheduler thread.
        /// </summary>
        public void InitializeService(string configDir)
        {
            AgentUtility.GetDotNetAgentPath();
            AgentMap = new Dictionary<string, IAgentInstanceManager>(MaxMonitors);
            serviceConfigManager = new DotNetAgent.Config.ConfigurationManager(configDir);
            // Subscribed before any refresh, so every later RefreshConfiguration also updates log
            // levels and rechecks the proxy password.
            serviceConfigManager.ConfigRefreshed += serviceConfigManager_ConfigRefreshed;

            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);
            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, serviceConfigManager.GetCurrentConfig<IAgentConfig>());

            if (serviceConfigManager.GetCurrentConfig<IAgentConfig>().StartUpDebugEnabled)
            {
                AgentLogger.Instance.UpdateLogLevel(serviceConfigManager.GetCurrentConfig<IAgentConfig>(), new AgentDebugLogModel());
            }

            // Must be true before the scheduler starts, or Execute would leave its loop at once.
            IsAlive = true;
            UpdateProxyPwd();
            updaterService = new UpdaterServiceManager();
            updaterService.InitializeService(configDir);
            InitializeInstanceManager(configDir);
            ScheduleCommunication(this);
            AgentLogger.Instance.Log.Info("Configuration Initialized...!");
        }

        /// <summary>
        /// Restores managers for apps seen before. For each folder under configDir that has both
        /// the config file and the info file, it reads application.name and instance_id. The folder
        /// path, with configDir removed, is split on '#'. For example, a remainder of "\Shop#81"
        /// gives appType 81. If there is no second part, or it fails to parse, appType stays 80.
        /// Only type-80 apps are checked against the skip list; other types are always restored.
        /// </summary>
        private void InitializeInstanceManager(string configDir)
        {
            try
            {
                if (string.IsNullOrEmpty(configDir))
                {
                    return;
                }

                if (Directory.Exists(configDir))
                {
                    List<string> folders = AgentInstanceUtility.GetFolders(configDir);

                    foreach (string folder in folders)
                    {
                        string instanceConfigFilePath = Path.Combine(folder, "calterio.conf");
                        string instanceInfoFilePath = Path.Combine(folder, "calterio.net.info");

                        if (File.Exists(instanceConfigFilePath) && File.Exists(instanceInfoFilePath))
                        {
                            string name = PropertyFileReader.ReadFromFile(instanceConfigFilePath).GetStringProperty("application.name", ".NET Application");
                            string id = PropertyFileReader.ReadFromFile(instanceInfoFilePath).GetStringProperty("instance_id", "");

                            // A name equal to the reader's default ".NET Application", or an empty
                            // id, means the property was absent, so that folder is skipped.
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(id) &&
                                !string.Equals(name, ".NET Application") &&
                                !string.Equals(id, ""))
                            {
                                string[] items = folder.Replace(configDir, "").Split('#');
                                int appType = 80;

                                try
                                {
                                    if (items.Length > 1)
                                    {
                                        appType = Convert.ToInt32(items[1]);
                                    }
                                }
                                catch
                                {
                                    
                                }

                                if ((appType != 80 ||
                                     !serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>()
                                         .IsSkipApplication(name)))
                                {
                                    CreateAgentInstance(id, name, appType);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while initializing instance managers : {0}", e.Message);
            }
        }

        /// <summary>
        /// The int is cast directly to ApplicationType. The instance id from disk is passed in the
        /// identifier, and the resulting id is discarded.
        /// </summary>
        private void CreateAgentInstance(string instanceId, string name, int port)
        {
            ApplicationType appType = (ApplicationType)port;
            string id = string.Empty;
            CreateAgentInstanceManager(new AgentIdentifier() { InstanceId = instanceId, Name = name, ApplicationType = appType }, out id);
        }

        /// <summary>
        /// Acts only when the last refresh changed the app filter settings and the filter is in
        /// use. The sites to recycle are derived from the previous and current monitored app name
        /// lists.
        /// </summary>
        private void RecycleAppPools(IConfigurationManager configManager)
        {
            if (configManager.GetIsConfigModified<IAppFilterSettingsConfig>())
            {
                AgentLogger.Instance.Log.Info("App pool recycle called");
                AgentLogger.Instance.Log.Info("App filter config modified");

                if (configManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter)
                {
                    List<string> sitesToBeRecycled =
                        AgentUtility.GetSitesToBeRecycled(configManager.GetPrevConfig<IAppFilterSettingsConfig>().MonitoredAppNames,
                                             configManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames);


                    AgentLogger.Instance.Log.WarnFormat("No of sites to be recycled : {0}", sitesToBeRecycled.Count);

                    RecycleUtility.RecycleAppPools(sitesToBeRecycled, false);

                }
            }
        }

        /// <summary>
        /// Raised after each service config refresh. It adjusts log levels by comparing the
        /// previous and current agent config, then rechecks the proxy password.
        /// </summary>
        private void serviceConfigManager_ConfigRefreshed(object sender, EventArgs e)
        {
            AgentLogger.Instance.UpdateLogLevel(serviceConfigManager.GetPrevConfig<IAgentConfig>(), serviceConfigManager.GetCurrentConfig<IAgentConfig>());
            UpdateProxyPwd();
        }

        /// <summary>
        /// When a proxy is configured, it tries to decrypt the stored proxy password with the
        /// license key. If decryption throws, the value is treated as plain text: it is encrypted
        /// and written back to the agent config file under "proxy.auth.password". Any failure is
        /// logged and swallowed.
        /// </summary>
        private void UpdateProxyPwd()
        {
            try
            {
                AgentLogger.Instance.Log.Debug("Updating proxy settings");
                IAgentConfig currentConfig = serviceConfigManager.GetCurrentConfig<IAgentConfig>();

                if (currentConfig.CollectorInfo.IsBehindProxy)
                {
                  
                    try
                    {
                        PasswordConverter.DecryptPasswordAES(currentConfig.CollectorInfo.ProxyAuthPassword, currentConfig.CollectorInfo.LicenseKey, string.Empty);
                        AgentLogger.Instance.Log.Debug("Password successfully encrypted!");
                    }
                    catch (Exception)
                    {
                        AgentLogger.Instance.Log.CriticalError("Securing Proxy password given in plain text.");

                        try
                        {
                            string encryptedPwd = PasswordConverter.EncryptPasswordAES(currentConfig.CollectorInfo.ProxyAuthPassword, currentConfig.CollectorInfo.LicenseKey, string.Empty);
                            AgentLogger.Instance.Log.CriticalError("updating agent configurations");
                            var propFile = PropertyFileReader.ReadFromFile(serviceConfigManager.GetConfigFile<IAgentConfig>());
                            propFile.Properties["proxy.auth.password"] = encryptedPwd;
                            var propWrite = new PropertyFileWriter(propFile.Properties, serviceConfigManager.GetConfigFile<IAgentConfig>());
                            propWrite.ReplaceProperties(serviceConfigManager.GetConfigFile<IAgentConfig>());

                        }
                        catch (Exception exc)
                        {
                            AgentLogger.Instance.Log.CriticalErrorFormat("Exception securing proxy password {0}", exc);
                        }
                    }                  
                }
            }
            catch
            {
                AgentLogger.Instance.Log.CriticalError("Error encrypting proxy setitngs. ");
            }
        }

        /// <summary>
        /// Reuses the mapped manager for the key, or builds a new one from the identifier and the
        /// current monitored app names. The cast requires every map value to be an
        /// AgentInstanceManager. Only an initialized manager is kept. A new one is stored and gets
        /// the four event handlers. An existing one gets Connect queued on the thread pool, with
        /// itself as state. Returns true only when the manager is initialized.
        /// </summary>
        private bool CreateAgentInstanceManager(AgentIdentifier agentId, out string instanceId)
        {
            bool isConfigured = false;

            AgentLogger.Instance.Log.InfoFormat("Starting AgentService for {0}", agentId.Name);
            instanceId = string.Empty;
            IAgentInstanceManager oldInstanceManager = GetAgentInstanceManager(GetApplicationFullName(agentId.Name, agentId.ApplicationType));
            IAgentInstanceManager instanceManager = oldInstanceManager ?? new AgentInstanceManager(agentId.InstanceId, agentId.Name, serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames, agentId.ApplicationType, true);
            ((AgentInstanceManager)instanceManager).SetDotNetVersion(agentId.DotNetVersion);

            if (instanceManager.IsInitialized)
            {
                IHttpCommunicationProtocol commProtocol = instanceManager.CommunicationService.CommProtocol as IHttpCommunicationProtocol;

                if (commProtocol != null)
                {
                    // Gives the manager the service's current collector and proxy settings before
                    // it talks to the collector.
                    commProtocol.CollectorInfo = serviceConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo;
                }

                instanceId = instanceManager.InstanceId;

                if (oldInstanceManager == null)
                {
                    AgentMap[GetApplicationFullName(agentId.Name, agentId.ApplicationType)] = instanceManager;
                    instanceManager.UpdateAvailable += instanceManager_UpdateAvailable;
                    instanceManager.ConfigRefreshed += instanceManager_ConfigRefreshed;
                    instanceManager.UpdateCancelled += instanceManager_UpdateCancelled;
                    instanceManager.Connected += instanceManager_Connected;
                }
                else
                {
                    // Reconnecting on the thread pool lets the IPC call return without waiting for
                    // the connection.
                    ThreadPool.QueueUserWorkItem(instanceManager.CommunicationService.Connect, oldInstanceManager);
                }
                AgentLogger.Instance.Log.InfoFormat("InstanceManager created for {0}, {1}", agentId.Name, GetApplicationFullName(agentId.Name, agentId.ApplicationType));

                isConfigured = true;
            }
            else
            {
                AgentLogger.Instance.Log.ErrorFormat("InstanceManager not created deleting instance for {0}, {1}", agentId.Name, GetApplicationFullName(agentId.Name, agentId.ApplicationType));
            }

            return isConfigured;
        }

        /// <summary>
        /// Scheduler body, run on the background thread. After the initial delay, each pass
        /// refreshes config and recycles app pools, but only when managers exist. It then runs
        /// every initialized manager with a 100 ms pause before each, and sleeps for the collector
        /// interval. With three managers and an interval of 60000, a pass waits at least 300 ms and
        /// then 60 s.
        /// </summary>
        public void Execute()
        {
            AgentLogger.Instance.Log.InfoFormat("Starting Scheduler... {0}", AgentMap.Count);

            Thread.Sleep(initialDelay);

            while (IsAlive)
            {
                try
                {
                    if (AgentMap.Count > 0)
                    {
                        serviceConfigManager.RefreshConfiguration();
                        RecycleAppPools(serviceConfigManager);
                        AgentLogger.Instance.Log.DebugFormat("Map count {0}", AgentMap.Count.ToString());

                        // Copies the values to an array so the pass runs over a fixed set, even if
                        // IPC calls add or remove map entries meanwhile.
                        IAgentInstanceManager[] agentInstanceManagers = new IAgentInstanceManager[AgentMap.Count];
                        AgentMap.Values.CopyTo(agentInstanceManagers, 0);

                        int count = agentInstanceManagers.Length;

                        for (int i = 0; i < count; i++)
                        {
                            if (agentInstanceManagers[i].IsInitialized)
                            {
                                Thread.Sleep(100);
                                agentInstanceManagers[i].Execute();
                            }
                            else
                            {
                                AgentLogger.Instance.Log.DebugFormat("Instance manager not initialized for {0}, {1}", agentInstanceManagers[i].AgentRawName, agentInstanceManagers[i].AgentName);
                            }
                        }
                    }

                    IAgentConfig config = serviceConfigManager.GetCurrentConfig<IAgentConfig>();
                    // Used only when no agent config is available.
                    float dataCollectionInterval = 60000; // Default is 1 min

                    if (config != null)
                    {
                        dataCollectionInterval = config.CollectorInfo.DataCollectionInterval;
                    }

                    // The float is truncated to whole milliseconds.
                    Thread.Sleep((int)dataCollectionInterval);
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while executing. {0}, {1}", e.Message, e.StackTrace.ToString());
                    // A failed pass waits the default interval: the configured one may be what failed.
                    Thread.Sleep(60000);
                }
            }
            // Reached only after IsAlive becomes false.
            AgentLogger.Instance.Log.Warn("Scheduler is not running..");
        }

        /// <summary>
        /// Only the first call creates a thread; later calls do nothing. As a background thread, it
        /// does not keep the process alive at shutdown.
        /// </summary>
        public void ScheduleCommunication(IJobExecuter executer)
        {
            if (scheduler == null)
            {
                scheduler = new Thread(executer.Execute);
                scheduler.IsBackground = true;
                scheduler.Name = "ServiceSendingThread";
                scheduler.Start();
                AgentLogger.Instance.Log.Info("Scheduler started");
            }
        }

        /// <summary>
        /// CommunicationStatus adds entries to the caller's table, and may remove the manager,
        /// before the table is serialised to JSON.
        /// </summary>
        private String SendResponse(Hashtable responseTable, string agentUniqueId)
        {
            AgentLogger.Instance.Log.DebugFormat("Send response.. {0}", agentUniqueId.ToString());
            CommunicationStatus(responseTable, agentUniqueId);
            return JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
        }

        /// <summary>
        /// Maps the manager's last communication status type onto "result" and "response-code".
        /// When the status is InsufficientCredits, AgentShutdown or Exception, the manager is
        /// removed. When it is LicenseExpired, LicenseInstancesExceeded, AgentDelete or
        /// AgentInvalid, it is removed only if the extra check passes. A missing manager gives
        /// false and 900. A missing service or status leaves the table unchanged.
        /// </summary>
        private void CommunicationStatus(Hashtable responseTable, string agentName)
        {
            try
            {
                IAgentInstanceManager instanceManager = GetAgentInstanceManager(agentName);
                IAgentCommunicationService commService = null;

                if (instanceManager != null)
                {
                    commService = instanceManager.CommunicationService;

                    if (commService != null && commService.CommunicationStatus != null)
                    {
                        ICommunicationStatus commStatus = commService.CommunicationStatus;

                        switch (commStatus.Status.CodeType)
                        {
                            case ResponseCodeType.NotConnected:
                            case ResponseCodeType.InstanceAddFailed:
                            case ResponseCodeType.UnManageAgent:
                                AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                responseTable["result"] = false;
                                responseTable["response-code"] = commStatus.Status.Code;
                                break;
                            // If the protocol is not an IAgentInstanceCommunicationProtocol, the
                            // table is left unchanged. An expired license removes the manager.
                            // Otherwise code 910 is returned and the manager stays.
                            case ResponseCodeType.LicenseExpired:
                            case ResponseCodeType.LicenseInstancesExceeded:
                                IAgentInstanceCommunicationProtocol commProtocol = (instanceManager.CommunicationService as IAgentCommunicationService).CommProtocol as IAgentInstanceCommunicationProtocol;

                                if (commProtocol != null)
                                {
                                    if (commProtocol.AgentInstanceInfo.IsLicenseExpired())
                                    {
                                        AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                        responseTable["result"] = false;
                                        responseTable["response-code"] = commStatus.Status.Code;
                                        RemoveAgentInstanceManager(agentName);
                                    }
                                    else
                                    {
                                        AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                        responseTable["result"] = false;
                                        responseTable["response-code"] = 910;
                                    }
                                }
                                break;
                            case ResponseCodeType.InsufficientCredits:
                            case ResponseCodeType.AgentShutdown:
                                AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                responseTable["result"] = false;
                                responseTable["response-code"] = commStatus.Status.Code;
                                RemoveAgentInstanceManager(agentName);
                                break;
                            // The info file for the raw agent name decides the outcome. If it can
                            // be deleted, the manager is removed with DELETE_AGENT. Otherwise the
                            // manager stays and UNMANAGE_AGENT is returned.
                            case ResponseCodeType.AgentDelete:
                            case ResponseCodeType.AgentInvalid:
                                if (AgentUtility.CanDeleteInstance(AgentUtility.GetInfoFilePath(instanceManager.AgentRawName)))
                                {
                                    AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Now shutting down.");
                                    AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                    responseTable["result"] = false;
                                    responseTable["response-code"] = ResponseCodeConstants.DELETE_AGENT;
                                    RemoveAgentInstanceManager(agentName);
                                }
                                else
                                {
                                    AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. will be shut down soon.");
                                    AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                    responseTable["result"] = false;
                                    responseTable["response-code"] = ResponseCodeConstants.UNMANAGE_AGENT;
                                }
                                break;
                            case ResponseCodeType.ManageAgent:
                            case ResponseCodeType.LicenseOk:
                            case ResponseCodeType.ConfigUpdated:
                            case ResponseCodeType.Normal:
                                AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                                responseTable["result"] = true;
                                responseTable["response-code"] = commStatus.Status.Code;
                                break;
                            // Reports failure with code 900 and removes the manager, so the next
                            // call for this key finds no manager.
                            case ResponseCodeType.Exception:
                                AgentLogger.Instance.Log.DebugFormat("Agent communication has an exception agent, instance will be shutdown... {0}, {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Message);
                                responseTable["result"] = false;
                                responseTable["response-code"] = 900;
                                RemoveAgentInstanceManager(agentName);
                                break;
                            // Sets only result true and adds no response code.
                            case ResponseCodeType.Empty:
                                responseTable["result"] = true;
                                break;
                        }

                        // Status types not listed above leave the table as it was.
                        AgentLogger.Instance.Log.DebugFormat("Communication status is.. {0}", commStatus.Status.CodeType.ToString());
                    }
                }
                else
                {
                    responseTable["result"] = false;
                    responseTable["response-code"] = 900;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Agent communication has an exception, instance will be shutdown.. {0}, {1}",
                   e.Message, e.StackTrace.ToString());
                responseTable["result"] = false;
                responseTable["response-code"] = 900;
            }
        }

        /// <summary>
        /// Builds the map key: name "Shop" with an application type value of 80 gives "Shop#80".
        /// InitializeInstanceManager parses folder names in this same "#" form.
        /// </summary>
        private string GetApplicationFullName(string agentName, ApplicationType applicationType)
        {
            return string.Format("{0}#{1}", agentName, Convert.ToInt32(applicationType));
        }

        /// <summary>
        /// A null or empty key is logged and null is returned without a lookup, because
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        private IAgentInstanceManager GetAgentInstanceManager(string agentName)
        {
            IAgentInstanceManager instanceManager = null;

            if (!string.IsNullOrEmpty(agentName))
            {
                AgentMap.TryGetValue(agentName, out instanceManager);

                if (instanceManager != null)
                {
                    AgentLogger.Instance.Log.InfoFormat("Agent Name : {0}; ID : {1}", instanceManager.AgentRawName, instanceManager.InstanceId);
                }
                else
                {
                    AgentLogger.Instance.Log.Warn("InstanceManager not found for " + agentName);
                }
            }
            else
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("agentId is null while getting value from map.");
            }

            return instanceManager;
        }

        /// <summary>
        /// Shuts the manager down and detaches its UpdateAvailable handler before the key is
        /// removed from the map.
        /// </summary>
        private void RemoveAgentInstanceManager(string agentName)
        {
            IAgentInstanceManager instanceManager = null;
            AgentMap.TryGetValue(agentName, out instanceManager);

            if (instanceManager != null)
            {
                instanceManager.ShutdownManager();
                instanceManager.UpdateAvailable -= instanceManager_UpdateAvailable;
                AgentLogger.Instance.Log.InfoFormat("Application id {0} is deleted..!", agentName.ToString());
            }

            if (!string.IsNullOrEmpty(agentName))
            {
                AgentMap.Remove(agentName);
            }
            else
            {
                AgentLogger.Instance.Log.CriticalError("Instance id is empty..!");
            }
        }

        /// <summary>
        /// Ignored when there is no updater, when the sender is not a manager, or when its protocol
        /// carries no instance info. Otherwise the update status is reset to 0, and e.Data is
        /// applied to the service config and then to the instance config. The update is then
        /// scheduled with the instance's updater config, and the status is reported.
        /// </summary>
        void instanceManager_UpdateAvailable(object sender, UpdateEventArgs e)
        {
            if (updaterService == null)
            {
                return;
            }
            
            IAgentInstanceManager instanceManager = sender as IAgentInstanceManager;
            IAgentInstanceInfo agentInfo = GetInstanceInfo(instanceManager);
            
            if (instanceManager == null || agentInfo == null)
            {
                return;
            }

            AgentLogger.Instance.Log.Info("UpdateAvailable for multi instance");

            try
            {
                instanceManager.UpdateInfo.SetStatus(0);
                serviceConfigManager.UpdateConfiguration(e.Data);
				instanceManager.ConfigManager.UpdateConfiguration(e.Data);
                
				IUpdaterConfig instanceUpdaterConfig = instanceManager.ConfigManager.GetCurrentConfig<IUpdaterConfig>();
                updaterService.ScheduleUpdate(e.Data, instanceUpdaterConfig, instanceManager.ConfigManager);

                UpdateStatus(agentInfo, instanceManager.UpdateInfo);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing configuration in multi instance : {0}", ex);
            }
        }
        
        /// <summary>
        /// Cancels the updater's pending update, then reports the sender's update status when the
        /// sender is a manager.
        /// </summary>
        void instanceManager_UpdateCancelled(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("UpdateCancelled for multi instance");

            if (updaterService != null)
            {
                updaterService.CancelUpdate();
            }

            IAgentInstanceManager instanceManager = sender as IAgentInstanceManager;

            if (instanceManager != null)
            {
                IAgentInstanceInfo agentInfo = GetInstanceInfo(instanceManager);
                UpdateStatus(agentInfo, instanceManager.UpdateInfo);
            }
        }

        /// <summary>
        /// Any manager's refresh pushes the service's collector settings to every mapped manager.
        /// The sender's update is then rescheduled on the thread pool.
        /// </summary>
        void instanceManager_ConfigRefreshed(object sender, EventArgs e)
        {
            try
            {
                AgentLogger.Instance.Log.Info("Updating agent configurations");
           
                foreach (IAgentInstanceManager instanceManager in AgentMap.Values)
                {
                    IHttpCommunicationProtocol commProtocol = instanceManager.CommunicationService.CommProtocol as IHttpCommunicationProtocol;

                    if (commProtocol != null)
                    {
                        commProtocol.CollectorInfo = serviceConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo;
                    }
                }
            }
            catch(Exception)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception securing proxy password in agent configurations");
            }

            ThreadPool.QueueUserWorkItem(InvokeRescheduleUpdate, sender as IAgentInstanceManager);
        }

        /// <summary>
        /// Seeds the updater's status from the connected manager's UpdateInfo.
        /// </summary>
        void instanceManager_Connected(object sender, EventArgs e)
        {
            IAgentInstanceManager instanceManager = sender as IAgentInstanceManager;

            if (instanceManager != null && updaterService != null)
            {
                IAgentInstanceInfo agentInfo = GetInstanceInfo(instanceManager);
                updaterService.InitializeStatus(instanceManager.UpdateInfo);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and waits one second before rescheduling.
        /// </summary>
        void InvokeRescheduleUpdate(object sender)
        {
            Thread.Sleep(1000);
            IAgentInstanceManager instanceManager = sender as IAgentInstanceManager;
            ReScheduleUpdate(instanceManager);
        }

        /// <summary>
        /// Merges the service's updater config into the instance's updater config, then reschedules
        /// by the instance id. Nothing happens unless the protocol is an
        /// IHttpCommunicationProtocol.
        /// </summary>
        void ReScheduleUpdate(IAgentInstanceManager instanceManager)
        {
            if (instanceManager == null || updaterService == null)
            {
                return;
            }

            IUpdaterConfig agentUpdaterConfig = instanceManager.ConfigManager.GetCurrentConfig<IUpdaterConfig>();
            IUpdaterConfig serviceUpdaterConfig = serviceConfigManager.GetCurrentConfig<IUpdaterConfig>();
            agentUpdaterConfig.UpdateConfiguration(serviceUpdaterConfig);
            IHttpCommunicationProtocol commProtocol = instanceManager.CommunicationService.CommProtocol as IHttpCommunicationProtocol;

            if (commProtocol != null)
            {
                updaterService.ReScheduleUpdate(commProtocol.AgentInstanceInfo.InstanceId, instanceManager.ConfigManager);
                UpdateStatus(commProtocol.AgentInstanceInfo, instanceManager.UpdateInfo);
            }
        }

        /// <summary>
        /// Skips reporting when there is no instance info or no updater; agentInfo is only checked
        /// for null.
        /// </summary>
        private void UpdateStatus(IAgentInstanceInfo agentInfo, IUpdateInfo updaterInfo)
        {
            if (agentInfo == null || updaterService == null)
            {
                return;
            }

            updaterService.UpdateStatus(updaterInfo);
        }

        /// <summary>
        /// Returns null unless the manager, its communication service and its protocol exist and
        /// the protocol is an IHttpCommunicationProtocol.
        /// </summary>
        private IAgentInstanceInfo GetInstanceInfo(IAgentInstanceManager agentInstanceManager)
        {
            if (agentInstanceManager == null || agentInstanceManager.CommunicationService == null ||
                agentInstanceManager.CommunicationService.CommProtocol == null)
            {
                return null;
            }

            IHttpCommunicationProtocol commProtocol = agentInstanceManager.CommunicationService.CommProtocol as IHttpCommunicationProtocol;
            
            if (commProtocol == null)
            {
                return null;
            }

            return commProtocol.AgentInstanceInfo;
        }

        /// <summary>
        /// Forwards thread profiling data to the caller's manager. The result is always an empty
        /// ServiceResult; an unknown app only causes the lookup warning.
        /// </summary>
        public ServiceResult SendThreadData(AgentIdentifier agentId)
        {
            Hashtable responseTable = new Hashtable();
            ServiceResult serviceResult = new ServiceResult();
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Received Thread profiling data from IPC for {0}..", agentId.Name);
                IAgentInstanceManager instanceManager = GetAgentInstanceManager(GetApplicationFullName(agentId.Name, agentId.ApplicationType));

                if (instanceManager != null)
                {
                    instanceManager.UpdateThreadProfilingData(agentId);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing sendagentid.. {0}, {1}", e.Message, e.StackTrace.ToString());
            }

            return serviceResult;
        }

        /// <summary>
        /// Raw exception data is logged only when debug logging and ProtectedDebugMode are both on.
        /// This check runs outside the try block.
        /// </summary>
        public ServiceResult SendException(AgentIdentifier agentId)
        {
            AgentLogger.Instance.Log.Info("Sending exception info for " + agentId.Name);
			if(AgentLogger.Instance.Log.IsDebugEnabled && serviceConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
			   AgentLogger.Instance.Log.DebugFormat("SendException Data : {0}", agentId.StringData);    

            Hashtable responseTable = new Hashtable();
            ServiceResult serviceResult = new ServiceResult();
            try
            {
                IAgentInstanceManager instanceManager = GetAgentInstanceManager(GetApplicationFullName(agentId.Name, agentId.ApplicationType));

                if (instanceManager != null)
                {
                    instanceManager.UpdateExceptionData(agentId);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing sendagentid.. {0}, {1}", e.Message, e.StackTrace.ToString());
            }
            return serviceResult;
        }
        /// <summary>
        /// Same pattern as SendThreadData: RUM data goes to the mapped manager, and an empty
        /// ServiceResult is returned either way.
        /// </summary>
        public ServiceResult SendRUMData(AgentIdentifier agentId)
        {
            Hashtable responseTable = new Hashtable();
            ServiceResult serviceResult = new ServiceResult();
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Received RUM data from IPC for {0}..", agentId.Name);
                IAgentInstanceManager instanceManager = GetAgentInstanceManager(GetApplicationFullName(agentId.Name, agentId.ApplicationType));

                if (instanceManager != null)
                {
                    instanceManager.UpdateRUMData(agentId);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing RUM data.. {0}, {1}", e.Message, e.StackTrace.ToString());
            }
            return  serviceResult;
        }
        
    }
}
