/*
 * Hosts one agent instance manager per monitored application in AgentMap, keyed by the manager's
 * InstanceId or, when that is empty, by the agent's unique id as a string. InitializeService must
 * run first, since it creates the map, configuration, logging, the app filter, the updater service
 * and the background scheduler thread. After a 15-second delay, that thread's Execute loop
 * refreshes configuration and runs each initialized manager about once a minute. StartAgentService
 * admits agents subject to the app filter and MaxMonitors. SendAgentId and CheckConfiguration look
 * up managers and answer with a JSON table filled by CommunicationStatus, which can also shut down
 * and remove a manager whose status is bad. Events raised by managers drive the updater service to
 * schedule, reschedule, cancel or report updates, and map lookups, inserts, removals and snapshots
 * are taken under agentMapLock because service calls, the scheduler and thread pool callbacks
 * share the map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Config;
using DotNetAgent.Util;
using JSONAdaptor;
using Logging = WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.AgentService
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF send every call to this one object, so AgentMap, the
    /// scheduler thread and both config managers persist across calls.
    /// IncludeExceptionDetailInFaults returns exception details to callers in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DotNetAgentInstanceService : IDotNetAgentService, IJobExecuter, IThreadAliveReporter, IAgentContainer
    {
        /// <summary>
        /// Set once by ScheduleCommunication; its null check keeps a second scheduler thread from
        /// being started.
        /// </summary>
        private Thread scheduler;
        // Guards every read and write of AgentMap.
        private readonly object agentMapLock = new object();
        /// <summary>
        /// 15000 ms, that is 15 seconds, slept by Execute before its first pass.
        /// </summary>
        private readonly TimeSpan initialDelay = new TimeSpan(0, 0, 0, 0, 15000);
        /// <summary>
        /// Service-wide configuration, null until InitializeService assigns it; MaxMonitors copes
        /// with null, while the other members assume it is set.
        /// </summary>
        IConfigurationManager serviceConfigManager;
        /// <summary>
        /// Assigned in InitializeService; the update handlers and helpers return early while it is
        /// null.
        /// </summary>
        IUpdaterService updaterService;

        #region Instance Creation && Initialization

        /// <summary>
        /// Does nothing; AgentMap and serviceConfigManager stay null until InitializeService runs,
        /// so service calls made before that fail.
        /// </summary>
        public DotNetAgentInstanceService()
        {
        }

        /// <summary>
        /// Set true by InitializeService before the scheduler starts; Execute loops while it is
        /// true, so setting it false ends the loop after the pass or sleep in progress.
        /// </summary>
        public bool IsAlive { get; set; }

        public string ConfigFile { get; private set; }

        public bool IsConnectionSucessful { get; private set; }

        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        public bool CanExecute
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Keys are a manager's InstanceId or, when it had none at creation, the agent's unique id
        /// string; created in InitializeService with MaxMonitors as initial capacity.
        /// </summary>
        public Dictionary<string,IAgentInstanceManager> AgentMap
        {
            get;
            private set;
        }

        public int MaxMonitors
        {
            get
            {
               
                // Falls back to 30 when there is no config manager or no IAgentConfig.
                // InitializeService reads this before assigning serviceConfigManager, so the map's
                // initial capacity is 30 whatever the configured value.
                if(serviceConfigManager != null  && serviceConfigManager.GetCurrentConfig<IAgentConfig>() != null)
                {
                    return ((IAgentSettingsConfig)serviceConfigManager.GetCurrentConfig<IAgentConfig>()).MaxMonitors;
                }
                else
                {
                    return 30;
                }
            }
        }

        

        #endregion

        #region IDotNetAgentService Members

        /// <summary>
        /// Answers with result false and response-code 900 when the agent is filtered out or
        /// capacity is reached; otherwise the JSON map is empty and InstanceId holds the new
        /// manager's id, or is empty when the manager has none or was not created. Exceptions are
        /// logged and also yield the empty map.
        /// </summary>
        public ServiceResult StartAgentService(AgentIdentifier agentId)
        {
            var resultMap = new Dictionary<string, object>();
            ServiceResult result = new ServiceResult();
            string instanceId = string.Empty;
            

            try
            {
                // Only logs at critical level; processing continues either way.
                if (!serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter)
                {
                    Logging.AgentLogger.Instance.Log.CriticalError("Multimonitor is enabled, but App Filters is not used. Behaviour is undefined.");
                }
                if (AppFilter.SkipApplication(agentId.AgentUniqueId, agentId.Name))
                {
                    Logging.AgentLogger.Instance.Log.DebugFormat("AgentService for {0}, {1} skipping..", agentId.Name, agentId.AgentUniqueId.ToString());
                    resultMap["result"] = false;
                    resultMap["response-code"] = 900;

                    result.ResultData = JSONFormatter.Instance.ToJSON(resultMap);
                    return result;
                }

                // Once the map holds MaxMonitors entries, only an agent whose key is already
                // present passes. For example, with 30 allowed and 30 stored, a new unique id is
                // refused while a known one goes on to create a manager again.
                if (this.AgentMap.Count >= this.MaxMonitors)
                {
                    bool isKnown;
                    lock (agentMapLock)
                    {
                        isKnown = this.AgentMap.ContainsKey(agentId.InstanceId ?? Convert.ToString(agentId.AgentUniqueId));
                    }
                    if (!isKnown)
                    {
                        Logging.AgentLogger.Instance.Log.WarnFormat("Agent handling capacity exceeded. {0} with id {1} will not be sent to collector..", agentId.Name, agentId.AgentUniqueId.ToString());
                        resultMap["result"] = false;
                        resultMap["response-code"] = 900;

                        result.ResultData = JSONFormatter.Instance.ToJSON(resultMap);
                        return result;
                    }
                }
                // The returned flag is ignored; a failed creation leaves instanceId empty. Indexer
                // assignment overwrites any entry already stored under the same key.
                CreateAgentInstanceManager(agentId, out instanceId);
            }
            catch (Exception exception)
            {
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Exception while adding to map in start service. {0}", exception.Message);
            }

            // Reached when no early return happened, so the map has no result or response-code
            // keys.
            result.ResultData = JSONFormatter.Instance.ToJSON(resultMap);
            result.InstanceId = instanceId;

            return result;
        }

        /// <summary>
        /// Looks up a manager first under the unique id string, then under the caller's InstanceId.
        /// It copies a known InstanceId back into agentId and the result, passes the identifier to
        /// the manager, and answers with the table built by SendResponse.
        /// </summary>
        public ServiceResult SendAgentId(AgentIdentifier agentId)
        {
            var resultMap = new Hashtable();
            ServiceResult result = new ServiceResult();
            // Called outside the try block, so an exception from the filter reaches the caller
            // instead of being logged.
            if (AppFilter.SkipApplication(agentId.AgentUniqueId, agentId.Name))
            {
                resultMap["result"] = false;
                resultMap["response-code"] = 900;

                result.ResultData = JSONFormatter.Instance.ToJSON(resultMap);
                return result;
            }
            try
            {
                Logging.AgentLogger.Instance.Log.DebugFormat("SendAgentId {0}, {1}:{2}, {3}", agentId.Name, agentId.AgentUniqueId, agentId.InstanceId, agentId.StringData);
                // Managers created without an InstanceId are stored under this key; such a manager
                // may have one by now, which is then handed back to the caller.
                string managerKey = agentId.AgentUniqueId.ToString();
                IAgentInstanceManager manager = GetAgentInstanceManager(managerKey);
                if (manager != null)
                {
                    if (!string.IsNullOrEmpty(manager.InstanceId))
                    {
                        agentId.InstanceId = manager.InstanceId;
                        result.InstanceId = manager.InstanceId;
                        manager.UpdateAgentContainer(this);
                    }
                    else
                    {
                        Logging.AgentLogger.Instance.Log.CriticalError("InstanceId is null but map entry exist in service container");
                    }

                    manager.UpdateAgentIdentifier(agentId);

                }
                else
                {
                    // managerKey becomes the InstanceId, or the unique id string when that is
                    // empty. The lookup below uses agentId.InstanceId directly, and an empty value
                    // is treated as a miss with a critical log.
                    managerKey = GetManagerId(agentId);
                    manager = GetAgentInstanceManager(agentId.InstanceId);
                    if (manager != null)
                    {
                        manager.UpdateAgentIdentifier(agentId);

                    }
                    else
                    {
                        Logging.AgentLogger.Instance.Log.CriticalError("UniqueId entry and instanceId in map is not available for this manager.");
                    }
                }

                // The response key is the key the manager was found under. CommunicationStatus may
                // remove that manager.
                result.ResultData = SendResponse(new Hashtable(), managerKey);
            }
            catch (Exception exception)
            {
                // On exception ResultData stays unset, and InstanceId may already have been
                // filled.
                Logging.AgentLogger.Instance.Log.ErrorFormat("Exception while processing sendagentid.. {0}, {1}", exception.Message, exception.StackTrace.ToString());
            }

            return result;
        }

        public void StopAgentService(AgentIdentifier agentId)
        {
            // The InstanceId key is removed when it is in the map; otherwise the unique id key is
            // removed, as a manager without an InstanceId is stored under it.
            string key = agentId.InstanceId;
            if (string.IsNullOrEmpty(key) || GetAgentInstanceManager(key) == null)
            {
                key = agentId.AgentUniqueId.ToString();
            }
            // Shuts the manager down if one is stored under the key; an unknown key removes
            // nothing.
            RemoveAgentInstanceManager(key);
        }
               

        /// <summary>
        /// instanceId is the map key. For a known manager the method refreshes that manager's
        /// configuration and returns its config map and the agent-specific map from its updater
        /// config, plus whatever CommunicationStatus adds.
        /// </summary>
        public ServiceResult CheckConfiguration(string instanceId)
        {
            ServiceResult result = new ServiceResult();
            Hashtable responseTable = new Hashtable();
            try
            {
                IAgentInstanceManager manager = null;
                lock (agentMapLock)
                {
                    this.AgentMap.TryGetValue(instanceId, out manager);
                }
                if (manager != null)
                {
                    manager.ConfigManager.RefreshConfiguration();

                    responseTable["custom_config_info"] = manager.ConfigManager.GetConfigMap();
                    responseTable["agent_specific_info"] = manager.ConfigManager.GetCurrentConfig<IUpdaterConfig>().CustomAgentConfigMap;

                    result.InstanceId = manager.InstanceId;
                }
                else
                {
                    // SendResponse still runs below and, finding no manager either, adds result
                    // false and response-code 900.
                    Logging.AgentLogger.Instance.Log.WarnFormat("AgentInstanceManager is null for {0} in CheckConfiguration", instanceId);
                }

            }
            catch (Exception exception)
            {
                Logging.AgentLogger.Instance.Log.ErrorFormat("Exception while processing check configuration.. {0}, {1}", exception.Message, exception.StackTrace.ToString());
                // CommunicationStatus runs afterwards and may overwrite this result, for example
                // with true for a Normal status.
                responseTable["result"] = false;
            }

            // Placed after the try block so a response is built on success, on a missing manager
            // and after an exception.
            result.ResultData= this.SendResponse(responseTable, instanceId);
            return result;
        }

        #endregion

        #region IThread Executor Implementation

        /// <summary>
        /// Initial method which will be called when the service started.
        /// Initializes configuration, logging, the app filter, the updater and the scheduler.
        /// </summary>
        public void InitializeService(string configDir)
        {
            AgentUtility.GetAppPath();
            // MaxMonitors is read before serviceConfigManager is assigned on the next line, so the
            // capacity comes from its fallback.
            this.AgentMap = new Dictionary<string, IAgentInstanceManager>(this.MaxMonitors);
            this.serviceConfigManager = new ConfigurationManager(configDir);
            // Each configuration refresh then adjusts the logger's level.
            serviceConfigManager.ConfigRefreshed += new EventHandler<EventArgs>(serviceConfigManager_ConfigRefreshed);

            // Logging is configured only after the config manager exists, because ConfigureLogger
            // reads IAgentConfig from it.
            Logging.AgentLoggerBootStrapper.InitializeLogger(Logging.eLoggerFramework.NLog);
            Logging.AgentLoggerBootStrapper.ConfigureLogger(Logging.AgentLogger.Instance, AgentLoggerConfig.Instance, serviceConfigManager.GetCurrentConfig<IAgentConfig>());
           
            // Set before the scheduler starts so that Execute enters its loop.
            this.IsAlive = true;
            InitialiseAppFilter();

            updaterService = new UpdateService();
            updaterService.InitializeService(configDir);

            // Started last because Execute uses the map, configuration, app filter and logger set
            // up above.
            ScheduleCommunication(this);

            Logging.AgentLogger.Instance.Log.Info("Configuration Initialized...!");
        }

        void serviceConfigManager_ConfigRefreshed(object sender, EventArgs e)
        {

            // Passes the previous and current IAgentConfig so the logger can compare them.
            Logging.AgentLogger.Instance.UpdateLogLevel(serviceConfigManager.GetPrevConfig<IAgentConfig>(), serviceConfigManager.GetCurrentConfig<IAgentConfig>());
        }

        /// <summary>
        /// Builds a manager from the unique id and name. Only an initialized manager is stored,
        /// under its InstanceId or else under the unique id string, gets its four event handlers
        /// and makes the method return true; out instanceId is non-empty only when the manager has
        /// an InstanceId. A manager that failed to initialize is logged and dropped.
        /// </summary>
        private bool CreateAgentInstanceManager(AgentIdentifier agentId, out string instanceId)
        {
            bool isAlive = false;
            Logging.AgentLogger.Instance.Log.InfoFormat("Starting AgentService for {0}, {1}", agentId.Name, agentId.AgentUniqueId.ToString());
            instanceId = string.Empty;
                                            
            IAgentInstanceManager instanceManager = new AgentManager.AgentInstanceManager(agentId.AgentUniqueId, agentId.Name, true);
            if (instanceManager.IsInitialized)
            {
                lock (agentMapLock)
                {
                if (string.IsNullOrEmpty(instanceManager.InstanceId))
                {
                    AgentMap[agentId.AgentUniqueId.ToString()] = instanceManager;
                }
                else
                {
                    AgentMap[instanceManager.InstanceId] = instanceManager;
                    instanceId = instanceManager.InstanceId;
                }                
                }
                // Handlers are attached only after the manager is in the map.
                instanceManager.UpdateAvailable += new EventHandler<UpdateEventArgs>(instanceManager_UpdateAvailable);
                instanceManager.ConfigRefreshed += new EventHandler<EventArgs>(instanceManager_ConfigRefreshed);
                instanceManager.UpdateCancelled += new EventHandler<EventArgs>(instanceManager_UpdateCancelled);
                instanceManager.Connected += new EventHandler<EventArgs>(instanceManager_Connected);
                Logging.AgentLogger.Instance.Log.InfoFormat("InstanceManager created for {0}, {1}", agentId.Name, agentId.AgentUniqueId.ToString());
                isAlive = true;
            }
            else
            {
                Logging.AgentLogger.Instance.Log.ErrorFormat("InstanceManager not created deleting instance for {0}, {1}", agentId.Name, agentId.AgentUniqueId.ToString());
            }

            return isAlive;
        }

        private void InitialiseAppFilter()
        {
            // Only the values of MonitoredAppNames are passed to the filter; the keys are not
            // used.
            ICollection<string> temp =  serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames.Values;
            // Runs once at start-up; Execute calls ReInitialize on each pass with freshly
            // refreshed settings.
            AppFilter.Initialize(temp, serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter);
            foreach (string appName in AppFilter.FilteredAppNames)
            {
                Logging.AgentLogger.Instance.Log.InfoFormat("Monitored Name: {0}", appName);
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Scheduler loop on the background thread. It waits 15 seconds first, then on each pass
        /// with a non-empty map it refreshes configuration, reinitializes the app filter and runs
        /// every initialized manager before sleeping 60 seconds.
        /// </summary>
        public void Execute()
        {
            Logging.AgentLogger.Instance.Log.Info("Starting Scheduler...");

            Thread.Sleep(initialDelay);

            while (IsAlive)
            {
                try
                {
                    // only if map has values..
                    if (this.AgentMap.Count > 0)
                    {
                        // Configuration and the filter are refreshed only on passes where at least
                        // one manager exists.
                        serviceConfigManager.RefreshConfiguration();
                        AppFilter.ReInitialize(serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames.Values, serviceConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter);

                        Logging.AgentLogger.Instance.Log.DebugFormat("Map count {0}", this.AgentMap.Count.ToString());
                        IAgentInstanceManager[] managers;
                        lock (agentMapLock)
                        {
                            // The managers are copied under the lock and run outside it, so
                            // service calls can add or remove entries meanwhile; a manager removed
                            // after the copy is still executed in this pass.
                            managers = new IAgentInstanceManager[this.AgentMap.Count];
                            this.AgentMap.Values.CopyTo(managers, 0);
                        }
                        for (int i = 0, count = managers.Length; i < count; i++)
                        {
                            if (managers[i].IsInitialized)
                            {
                                // A 100 ms pause before each manager; with 30 managers a pass
                                // takes at least 3 seconds plus their Execute time.
                                Thread.Sleep(100);
                                managers[i].Execute();
                                
                            }
                            else
                            {
                                Logging.AgentLogger.Instance.Log.DebugFormat("Instance manager not initialized for {0}, {1}", managers[i].AgentName, managers[i].AgentUniqueId.ToString());
                            }
                        }
                    }
                    // 60 seconds between passes, also taken when the map is empty.
                    Thread.Sleep(60 * 1000);
                }
                catch (Exception exception)
                {
                    // An exception skips this pass's 60-second sleep, so the next pass starts at
                    // once.
                    Logging.AgentLogger.Instance.Log.ErrorFormat("Exception while executing. {0}, {1}", exception.Message, exception.StackTrace.ToString());
                }
            }

            Logging.AgentLogger.Instance.Log.Warn("Scheduler is not running..");
        }

        public void ScheduleCommunication(IJobExecuter executer)
        {
            // Starts at most one thread. As a background thread it does not keep the process alive
            // on shutdown.
            if (scheduler == null)
            {
                scheduler = new Thread(executer.Execute);
                scheduler.IsBackground = true;
                scheduler.Name = "ServiceSendingThread";
                scheduler.Start();
                Logging.AgentLogger.Instance.Log.Info("Scheduler started");
            }

        }

        /// <summary>
        /// CommunicationStatus fills the table before it is serialized, so the JSON carries its
        /// result and response-code, and any removal of the manager has already happened.
        /// </summary>
        private string SendResponse(Hashtable responseTable, string agentUniqueId)
        {
            Logging.AgentLogger.Instance.Log.DebugFormat("Send response.. {0}", agentUniqueId.ToString());
            this.CommunicationStatus(responseTable, agentUniqueId);
            return JSONFormatter.Instance.ToJSON(responseTable);
        } 

        /// <summary>
        /// if app status is bad then close the instance that send the request.
        /// </summary>
        private void CommunicationStatus(Hashtable responseTable, string agentUniqueId)
        {
            // Nothing is added when the manager has no communication service or status, and a code
            // type without a case also adds nothing. Empty adds only result true.
            try
            {
                IAgentInstanceManager manager = GetAgentInstanceManager(agentUniqueId);
                IAgentCommunicationService communicationService = null;

                if (manager != null)
                {
                    communicationService = manager.CommunicationService;
                    if (communicationService != null && communicationService.CommunicationStatus != null)
                    {
                        ICommunicationStatus status = communicationService.CommunicationStatus;

                        switch (status.Status.CodeType)
                        {
                            case ResponseCodeType.Empty:
                                responseTable["result"] = true;
                                break;
                            case ResponseCodeType.NotConnected:
                            case ResponseCodeType.InstanceAddFailed:
                            case ResponseCodeType.UnManageAgent:
                                Logging.AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                                responseTable["result"] = false;
                                responseTable["response-code"] = status.Status.Code;
                                break;
                            // For these codes the manager is shut down and removed under the same
                            // key it was found under, before the response is serialized.
                            case ResponseCodeType.LicenseExpired:
                            case ResponseCodeType.LicenseInstancesExceeded:
                            case ResponseCodeType.InsufficientCredits:
                            case ResponseCodeType.AgentShutdown:
                            case ResponseCodeType.AgentDelete:
                                Logging.AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                                responseTable["result"] = false;
                                responseTable["response-code"] = status.Status.Code;
                                // shutdown the app if the app status is bad
                                RemoveAgentInstanceManager(agentUniqueId);
                                break;
                            case ResponseCodeType.ManageAgent:
                            case ResponseCodeType.LicenseOk:
                            case ResponseCodeType.ConfigUpdated:
                            case ResponseCodeType.Normal:
                                Logging.AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                                responseTable["result"] = true;
                                responseTable["response-code"] = status.Status.Code;
                                break;
                            case ResponseCodeType.Exception:
                                Logging.AgentLogger.Instance.Log.DebugFormat("Agent communication has an exception agent, instance will be shutdown... {0}, {1}", status.Status.CodeType.ToString(), status.Status.Message);
                                responseTable["result"] = false;
                                // The response carries 900 here rather than the status code.
                                responseTable["response-code"] = 900;
                                RemoveAgentInstanceManager(agentUniqueId);
                                break;
                        }
                        Logging.AgentLogger.Instance.Log.DebugFormat("Communication status is.. {0}", status.Status.CodeType.ToString());
                    }
                }
                else
                {
                    responseTable["result"] = false;
                    responseTable["response-code"] = 900;
                }
            }
            catch (Exception ex)
            {
                // The table keeps any keys set before the exception, and those two are
                // overwritten.
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Agent communication has an exception, instance will be shutdown.. {0}, {1}", ex.Message, ex.StackTrace.ToString());
                responseTable["result"] = false;
                responseTable["response-code"] = 900;
            }

        }

        /// <summary>
        /// An empty or null key returns null with a critical log; otherwise returns the stored
        /// manager, or null when the key is absent.
        /// </summary>
        private IAgentInstanceManager GetAgentInstanceManager(string agentUniqueId)
        {
            IAgentInstanceManager manager = null;
            if (!string.IsNullOrEmpty(agentUniqueId))
            {
                lock (agentMapLock)
                {
                    this.AgentMap.TryGetValue(agentUniqueId, out manager);
                }
            }
            else
            {
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("agentId is null while getting value from map.");
            }
            return manager;
        }

        /// <summary>
        /// Looks up under the lock, shuts the manager down outside it, then removes the key under a
        /// second lock. A missing key only runs the removal, which does nothing; an empty key logs
        /// critically and removes nothing.
        /// </summary>
        private void RemoveAgentInstanceManager(string instanceId)
        {
            // shutting down and removing 
            IAgentInstanceManager manager = null;
            if (!string.IsNullOrEmpty(instanceId))
            {
                lock (agentMapLock)
                {
                    this.AgentMap.TryGetValue(instanceId, out manager);
                }
            }
            if (manager != null)
            {
                // Runs outside the lock, so other map users are not blocked while the manager
                // shuts down.
                manager.ShutdownManager();
                // A new delegate for the same target and method equals the subscribed one, so this
                // detaches the handler added at creation.
                manager.UpdateAvailable -= new EventHandler<UpdateEventArgs>(instanceManager_UpdateAvailable);
                Logging.AgentLogger.Instance.Log.InfoFormat("Application id {0} is deleted..!", instanceId.ToString());
            }

            if (!string.IsNullOrEmpty(instanceId))
            {
                lock (agentMapLock)
                {
                    this.AgentMap.Remove(instanceId);
                }
            }
            else
            {
                Logging.AgentLogger.Instance.Log.CriticalError("Instance id is empty..!");
            }
        }

        /// <summary>
        /// Follows the same key rule as CreateAgentInstanceManager.
        /// </summary>
        private string GetManagerId(AgentIdentifier id)
        {
            if (!string.IsNullOrEmpty(id.InstanceId))
            {
                return id.InstanceId;
            }
            else
            {
                return id.AgentUniqueId.ToString();
            }
        }

        #endregion

        #region Update Service Start
        /// <summary>
        /// Acts only when the updater exists and the sender is a manager with an HTTP protocol
        /// carrying instance info. It applies e.Data to the service and manager configs, schedules
        /// an update when the updater allows it, and reports the status in every case; exceptions
        /// are logged.
        /// </summary>
        void instanceManager_UpdateAvailable(object sender, UpdateEventArgs e)
        {
            if (updaterService == null)
            {
                return;
            }             
            IAgentInstanceManager manager = sender as IAgentInstanceManager;
            IAgentInstanceInfo agentInfo = GetInstanceInfo(manager);
            if (manager == null || agentInfo == null)
            {
                return;
            }
            Logging.AgentLogger.Instance.Log.Info("UpdateAvailable for multi instance");

            try
            {
                manager.UpdateInfo.SetStatus(0);

                // Both configs are updated before CanScheduleUpdate reads the manager's updater
                // config below.
                serviceConfigManager.UpdateConfiguration(e.Data);
                manager.ConfigManager.UpdateConfiguration(e.Data);

                IUpdaterConfig updaterConfig = manager.ConfigManager.GetCurrentConfig<IUpdaterConfig>();
                if (updaterService.CanScheduleUpdate(e.Data, updaterConfig))
                {
                    updaterService.SetUpdateVersion(Convert.ToString(e.Data["agent_update_available"]));
                    ScheduleUpdate(agentInfo, manager.ConfigManager);
                }
                UpdateStatus(agentInfo, manager.UpdateInfo);
            }
            catch(Exception ex)
            {
                Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing configuration in multi instance : {0}", ex);
            } 
        }

        void instanceManager_UpdateCancelled(object sender, EventArgs e)
        {
            Logging.AgentLogger.Instance.Log.Info("UpdateCancelled for multi instance");
            // Reset runs even when the sender is not a manager.
            if (updaterService != null)
            {
                updaterService.Reset();
            }

            IAgentInstanceManager manager = sender as IAgentInstanceManager;
            if (manager != null)
            {
                IAgentInstanceInfo agentInfo = GetInstanceInfo(manager);
                UpdateStatus(agentInfo, manager.UpdateInfo);
            }
        }

        void instanceManager_ConfigRefreshed(object sender, EventArgs e)
        {
            // Work is queued to the thread pool, so the raising manager is not held up by the
            // one-second sleep and rescheduling.
            ThreadPool.QueueUserWorkItem(new WaitCallback(InvokeRescheduleUpdate), sender as IAgentInstanceManager);
        }

        void instanceManager_Connected(object sender, EventArgs e)
        {
            IAgentInstanceManager manager = sender as IAgentInstanceManager;
            if (manager != null && updaterService != null)
            {
                // Status is reset and reported only while an update is already scheduled.
                if (updaterService.IsUpdateScheduled())
                {
                    IAgentInstanceInfo agentInfo = GetInstanceInfo(manager);
                    manager.UpdateInfo.SetStatus(0);
                    UpdateStatus(agentInfo, manager.UpdateInfo);
                }
            }
        }

        //scheduling and cancelling methods
        public void ScheduleUpdate(IAgentInstanceInfo agentInfo, IConfigurationManager configManager)
        {
            // Scheduling is skipped when there is no updater or instance info.
            if (updaterService != null && agentInfo != null)
            {
                updaterService.ScheduleUpdate(agentInfo, configManager);
            }
        }

        private void InvokeRescheduleUpdate(object sender)
        {
            // slight hack to wait for the configuration status to be logged..
            Thread.Sleep(1000);

            // A sender that is not a manager arrives as null, and ReScheduleUpdate then returns at
            // once.
            IAgentInstanceManager manager = sender as IAgentInstanceManager;
            ReScheduleUpdate(manager);    
        }

        private void ReScheduleUpdate(IAgentInstanceManager instanceManager)
        {
            if (instanceManager == null || updaterService == null)
            {
                return;
            }

            // The manager's updater config receives the service's latest updater config before it
            // is checked.
            IUpdaterConfig oldUpdaterConfig = instanceManager.ConfigManager.GetCurrentConfig<IUpdaterConfig>();
            IUpdaterConfig latestUpdaterConfig = serviceConfigManager.GetCurrentConfig<IUpdaterConfig>();
            oldUpdaterConfig.UpdateConfiguration(latestUpdaterConfig);

            IHttpCommunicationProtocol httpComm = instanceManager.CommunicationService.CommProtocol as IHttpCommunicationProtocol;
            // Managers whose protocol is not HTTP get no reschedule and no status report.
            if (httpComm != null)
            {
                if (updaterService.CanChangeSchedule(oldUpdaterConfig))
                {
                    //cancel schedule
                    DeleteSchedule(instanceManager);
                    //schedule again
                    ScheduleUpdate(httpComm.AgentInstanceInfo, instanceManager.ConfigManager);
                }
                UpdateStatus(httpComm.AgentInstanceInfo, instanceManager.UpdateInfo);
            }
        }

        private void DeleteSchedule(IAgentInstanceManager instanceManager)
        {
            if (instanceManager == null || updaterService == null)
            {
                return;
            }
                      
            IUpdaterConfig oldUpdaterConfig = instanceManager.ConfigManager.GetCurrentConfig<IUpdaterConfig>();

            // When deletion is allowed, auto-update decides between deleting the schedule and
            // resetting the updater.
            if (updaterService.CanDeleteSchedule(oldUpdaterConfig))
            {
                if (oldUpdaterConfig.EnableAutoUpdate)
                {
                    updaterService.DeleteSchedule();
                }
                else
                {
                    updaterService.Reset();
                }
            }            
        }
        #endregion
        
        #region Update Service Utilities
        private void UpdateStatus(IAgentInstanceInfo agentInfo, IUpdateInfo updaterInfo)
        {
            // No status is reported without instance info or an updater.
            if (agentInfo == null || updaterService == null)
            {
                return;
            }
            updaterService.UpdateStatus(agentInfo, updaterInfo); 
        }

        private IAgentInstanceInfo GetInstanceInfo(IAgentInstanceManager agentInstanceManager)
        {
            // Returns null at any missing link or when the protocol is not HTTP, since only the
            // HTTP protocol supplies AgentInstanceInfo here.
            if (agentInstanceManager == null || agentInstanceManager.CommunicationService == null || 
                agentInstanceManager.CommunicationService.CommProtocol == null)
            {
                return null;
            }
            
            IHttpCommunicationProtocol httpComm = agentInstanceManager.CommunicationService.CommProtocol as IHttpCommunicationProtocol;            
            if(httpComm == null)
            {
                return null;
            }

            return httpComm.AgentInstanceInfo;
        }
        #endregion
    }
}
