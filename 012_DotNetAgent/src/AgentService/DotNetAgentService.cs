/*
 * Runs as a single WCF service object that web agents call to register, push payloads and fetch
 * configuration, and that forwards what they send to a collector. InitializeService must run
 * first, because it builds the configuration manager, the logger settings, the communication
 * service and the updater. The queues exist only after the first StartAgentService call.
 * SendAgentId fills two locked queues: "data" payloads go to the metric queue and every other
 * operation goes to the trace queue. Execute loops on its own thread, converting queued metrics
 * into the metric store and calling Send once per interval. Send maps each collector status
 * through HandleSendResponse, which can disable queuing or call ShutDown.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using System.IO;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.Metrics;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Updater.Services;
using System.Collections;
using DotNetAgent.Config;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using DotNetAgent.Config.Rules;
using DotNetAgent.Communication;

namespace DotNetAgent.AgentService
{

    /// <summary>
    /// With InstanceContextMode.Single, one object serves every WCF call, so all fields below are
    /// shared between concurrent service calls and the Execute thread.
    /// IncludeExceptionDetailInFaults puts unhandled exception details into the faults returned to
    /// callers.
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DotNetAgentService : IDotNetAgentService, ISender, IJobExecuter, IThreadAliveReporter, IShutdownHandler
    {
        /// <summary>
        /// Becomes true only when the first StartAgentService finds commService non-null. Until
        /// then every start call runs Init and StartCommunication again.
        /// </summary>
        private bool HasAgentStarted { get; set; }
        /// <summary>
        /// Holds payloads whose Operation is anything other than "data". Send removes them one per
        /// send, each under containerLock.
        /// </summary>
        Queue<AgentIdentifier> traceContainer;
        /// <summary>
        /// Holds "data" payloads, plus the empty placeholder that SendAgentId adds when the queue
        /// is empty. Execute removes them under containerLock and converts them into the metric
        /// store.
        /// </summary>
        Queue<AgentIdentifier> metricContainer;
        /// <summary>
        /// Guards metricContainer and traceContainer, which WCF calls fill while Execute drains them.
        /// </summary>
        readonly object containerLock = new object();
        volatile bool enableService = true;
        /// <summary>
        /// The constructor arguments are days, hours, minutes, seconds and milliseconds, so this is
        /// 15000 ms, or 15 seconds. Execute waits this long once before its loop starts.
        /// </summary>
        readonly TimeSpan initialDelay = new TimeSpan(0, 0, 0, 0, 15000);
        /// <summary>
        /// Stays null when InitializeService finds the instance already shut down. Most callers
        /// check for null and answer with code 900 in that case.
        /// </summary>
        IAgentCommunicationService commService = null;
        /// <summary>
        /// Created in InitializeService and set to null by ShutDown.
        /// </summary>
        IConfigurationManager configManager = null;
        public string ConfigFile { get; private set; }
        /// <summary>
        /// Execute sets this to true after each Send. CheckConfiguration refreshes configuration
        /// only while it is true and then clears it, so that path refreshes at most once per send
        /// cycle.
        /// </summary>
        volatile bool checkConfig = true;
        /// <summary>
        /// Counts consecutive Send calls that had nothing to send. Send resets it to zero as soon
        /// as there is metric or trace data.
        /// </summary>
        volatile int emptySendCount = 0;
        /// <summary>
        /// Send sets the rule's "IsDataReceived" context and runs ExecuteRule after every send.
        /// configManager_ConfigRefreshed waits until this rule reports IsExecuted.
        /// </summary>
        volatile IRule loglevelUpdateRule = null;
        /// <summary>
        /// Created in InitializeService. The update event handlers return early while it is null.
        /// </summary>
        private UpdaterServiceManager updaterService = null;
        /// <summary>
        /// Status record read from the path given by AgentUtility.GetUpdateInfoPath. The update
        /// handlers pass it to the updater service.
        /// </summary>
        private IUpdateInfo updateInfo = null;

        /// <summary>
        /// Names whichever thread constructs the singleton, which is the thread that creates the
        /// service host object.
        /// </summary>
        public DotNetAgentService()
        {
            AgentLogger.Instance.Log.Debug("DotNetAgentService ctor");
            Thread.CurrentThread.Name = "DotNetAgentServiceThread";
        }

        /// <summary>
        /// Execute loops only while this is true, and ShutDown sets it to false. Nothing in this
        /// class sets it to true, so the caller must set it before Execute runs.
        /// </summary>
        public bool IsAlive { get; set; }

        /// <summary>
        /// Reports false when commService was never created, for example after InitializeService
        /// found a shut-down instance.
        /// </summary>
        public bool IsConnectionSucessful
        {
            get { return commService != null && commService.IsConnectionSucessful; }
        }

        public bool CanExecute
        {
            get { return true; }
        }

        /// <summary>
        /// The configuration manager is built first because the logger setup, the log-level rule
        /// and the shutdown check all read from it. The shutdown check comes before commService is
        /// created. If the instance is already marked as shut down, commService stays null and
        /// later calls answer with code 900.
        /// </summary>
        public void InitializeService(string configDir)
        {
            string agentInfoPath = AgentUtility.GetInfoFilePath(string.Empty);
            // The file name is fixed. Only the directory comes from the caller.
            ConfigFile = Path.Combine(configDir, "calterio.conf");
            configManager = new ConfigurationManager(configDir);
            // Subscribes before any refresh, so later configuration changes can adjust the log
            // level.
            configManager.ConfigRefreshed += new EventHandler<EventArgs>(configManager_ConfigRefreshed);
            IAgentConfig config = configManager.GetCurrentConfig<IAgentConfig>();
            // Picks the logging framework before configuring it with the agent config. The log
            // level is set last because it depends on the configured logger.
            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);
            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, config);
            ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(config, new AgentDebugLogModel());
            loglevelUpdateRule = new LogLevelUpdateRule(config, true);

            // Uses the same info-file path that ShutDown marks with AgentUtility.ShutdownInstance.
            // A shut-down instance stops listening for configuration and returns here.
            if (AgentUtility.IsInstanceShutdown(agentInfoPath))
            {
                configManager.StopListening();
                AgentLogger.Instance.Log.CriticalError("Agent service is shutting down. No more communication will take place. Instance may have been deleted/license expired/exception received from collector");
                return;
            }
            // The service passes itself together with the configuration manager into the
            // communication service.
            commService = new DotNetAgent.Communication.AgentCommunicationService(this, configManager);
            // These handlers drive the updater: UpdateAvailable schedules an update and
            // UpdateCancelled cancels it.
            commService.CommProtocol.ResponseManager.UpdateCancelled += new EventHandler<DotNetAgent.BasicTypes.Config.UpdateEventArgs>(ResponseManager_UpdateCancelled);
            commService.CommProtocol.ResponseManager.UpdateAvailable += new EventHandler<DotNetAgent.BasicTypes.Config.UpdateEventArgs>(ResponseManager_UpdateAvailable);
            (commService as DotNetAgent.Communication.AgentCommunicationService).Connected += new EventHandler(commService_Connected);
            updaterService = new UpdaterServiceManager();
            updaterService.InitializeService(AgentUtility.GetDotNetAgentPath());
            updateInfo = new UpdateInfo(AgentUtility.GetUpdateInfoPath());
            // Allows configuration to be sent. HandleSendResponse later turns this off for
            // shutdown, delete and unmanage states.
            configManager.SetCanSendConfig(true);
            AgentLogger.Instance.Log.Info("Configuration initialized.");
        }

        /// <summary>
        /// We will update loglevel immediately when site/agent config changes
        /// so that we can get debug logs immediately
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void configManager_ConfigRefreshed(object sender, EventArgs e)
        {
            // Refreshes leave the log level alone until the rule reports IsExecuted. After that,
            // each refresh recomputes the level from the previous and current agent config.
            if (loglevelUpdateRule.IsExecuted)
            {
                ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(configManager.GetPrevConfig<IAgentConfig>(), configManager.GetCurrentConfig<IAgentConfig>());
            }
        }

        #region Communication
        /// <summary>
        /// Does nothing when commService is null. The null argument is passed straight to Start.
        /// </summary>
        void StartCommunication()
        {
            if (commService != null)
            {
                commService.Start(null);
            }
        }
        #endregion

        /// <summary>
        /// Replacing the queues throws away anything already queued. StartAgentService calls this
        /// only while HasAgentStarted is false.
        /// </summary>
        void Init()
        {
            traceContainer = new Queue<AgentIdentifier>();
            metricContainer = new Queue<AgentIdentifier>();
        }

        /// <summary>
        /// Refreshes configuration, then may answer early for a skipped application. The skip
        /// answer is built directly, so SendResponse's status mapping does not apply to it. Every
        /// other path sends its table through SendResponse, which may override "result",
        /// "response-code" and "data".
        /// </summary>
        public ServiceResult StartAgentService(AgentIdentifier agentId)
        {
            Hashtable resultTable = new Hashtable();
            ServiceResult opResult = new ServiceResult();
            configManager.RefreshConfiguration();//to get latest custom-config-info and agent-specific-info to decide whether to skip APP or not.
            // A skipped application gets result false with code 900, and no queues or
            // communication are started for it.
            if (configManager.GetCurrentConfig<IAppFilterSettingsConfig>().IsSkipApplication(agentId.Name))
            {
                AgentLogger.Instance.Log.InfoFormat("Skipping agent Id: {0}, Name: {1}", agentId.AgentUniqueId.ToString(), agentId.Name);
                resultTable["result"] = false;
                resultTable["response-code"] = 900;
                opResult.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(resultTable);
                return opResult;
            }

            AgentLogger.Instance.Log.InfoFormat("Starting agent agent Id: {0}, Name: {1}", agentId.AgentUniqueId.ToString(), agentId.Name);
            try
            {
                // On the first successful start the result mirrors the connection state.
                // HasAgentStarted is set even when the connection failed, so later calls take the
                // else branches instead of starting again.
                if (HasAgentStarted == false)
                {
                    Init();
                    AgentLogger.Instance.Log.InfoFormat("Starting agent from {0}, agent Id: {1}, Name: {2}",
                        this.GetType().ToString(), agentId.AgentUniqueId.ToString(), agentId.Name);
                    StartCommunication();
                    resultTable["result"] = false;
                    // When commService is null on a first start, the result is false with no
                    // response code and HasAgentStarted stays false.
                    if (commService != null)
                    {
                        if (commService.IsConnectionSucessful)
                        {
                            resultTable["result"] = true;
                        }
                        HasAgentStarted = true;
                    }
                }
                else if (commService != null)
                {
                    if (commService.IsConnectionSucessful)
                    {
                        resultTable["result"] = true;
                    }
                    else
                    {
                        resultTable["result"] = false;
                        resultTable["response-code"] = -1;
                    }
                }
                else //commservice is null
                {
                    resultTable["result"] = false;
                    resultTable["response-code"] = 900;
                }

            }
            catch (Exception ex)
            {
                // The table sent back then has the shape result false, data.exception.message and
                // data.exception.Error, with Error holding the exception's type name. SendResponse
                // replaces that data entry whenever a communication status is present.
                AgentLogger.Instance.Log.ErrorFormat("Error in starting agent from {0}, {1}", this.GetType().ToString(), ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
                Hashtable data = new Hashtable();
                resultTable["result"] = false;
                Hashtable exceptionDataTable = new Hashtable();
                exceptionDataTable["message"] = ex.Message;
                exceptionDataTable["Error"] = ex.GetType().ToString();
                data["exception"] = exceptionDataTable;
                resultTable["data"] = data;
            }

            opResult.ResultData = SendResponse(resultTable);
            return opResult;
        }
        /// <summary>
        /// Adds the collector's current communication status to a caller's table and returns it as
        /// JSON. A null table becomes one with result false. The table is left as it is when
        /// commService or its status is null. Otherwise "data" is always replaced by setDataAction.
        /// </summary>
        private string SendResponse(Hashtable responseTable)
        {
            if (responseTable == null)
            {
                AgentLogger.Instance.Log.DebugFormat("responseTable is null. ST: {0}", new System.Diagnostics.StackTrace().ToString());
                responseTable = new Hashtable();
                responseTable["result"] = false;
            }
            Hashtable setDataAction = new Hashtable();
            if (commService != null)
            {
                ICommunicationStatus status = commService.CommunicationStatus;
                if (status != null)
                {
                    // Code types not listed here leave result and response-code as the caller set
                    // them, but data still becomes the message table, which stays empty in that
                    // case.
                    switch (status.Status.CodeType)
                    {
                        // These states report failure with the collector's own code and keep the
                        // service running.
                        case ResponseCodeType.InstanceAddFailed:
                        case ResponseCodeType.NotConnected:
                        case ResponseCodeType.UnManageAgent:
                            AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                            responseTable["result"] = false;
                            responseTable["response-code"] = status.Status.Code;
                            setDataAction["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            break;
                        // These states report failure and also call ShutDown. ShutDown stops
                        // communication and sets configManager to null for every later call.
                        case ResponseCodeType.LicenseExpired:
                        case ResponseCodeType.LicenseInstancesExceeded:
                        case ResponseCodeType.InsufficientCredits:
                        case ResponseCodeType.AgentShutdown:
                            AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                            responseTable["result"] = false;
                            responseTable["response-code"] = status.Status.Code;
                            setDataAction["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            ShutDown(status.Status);
                            break;
                        case ResponseCodeType.AgentDelete:
                        case ResponseCodeType.AgentInvalid:
                            // When AgentUtility.CanDeleteInstance allows it, the agent answers
                            // with DELETE_AGENT and shuts down. Otherwise it answers with
                            // UNMANAGE_AGENT and keeps running.
                            if (AgentUtility.CanDeleteInstance(AgentUtility.GetInfoFilePath(null)) == true)
                            {
                                AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Now shutting down.");
                                AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                                responseTable["result"] = false;
                                responseTable["response-code"] = ResponseCodeConstants.DELETE_AGENT;
                                setDataAction["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                                ShutDown(status.Status);
                            }
                            else
                            {
                                AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Will be shut down soon.");
                                AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", status.Status.CodeType.ToString(), status.Status.Code.ToString());
                                responseTable["result"] = false;
                                responseTable["response-code"] = ResponseCodeConstants.UNMANAGE_AGENT;
                                setDataAction["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            }
                            break;
                        // Healthy states report success with the collector's code and pass its
                        // message through.
                        case ResponseCodeType.ManageAgent:
                        case ResponseCodeType.LicenseOk:
                        case ResponseCodeType.ConfigUpdated:
                        case ResponseCodeType.Normal:
                            responseTable["result"] = true;
                            responseTable["response-code"] = status.Status.Code;
                            setDataAction["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            break;
                        // The answer uses code 900 whatever the collector's code was. Unlike
                        // HandleSendResponse, this path does not call ShutDown.
                        case ResponseCodeType.Exception:
                            AgentLogger.Instance.Log.DebugFormat("Agent received exception from collector.. Instance will shutdown {0}-{1}", status.Status.CodeType.ToString(), status.Status.Message);
                            responseTable["result"] = false;
                            responseTable["response-code"] = 900;
                            setDataAction["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            break;
                        // Empty marks success without a response code or message, so data becomes
                        // an empty table.
                        case ResponseCodeType.Empty:
                            responseTable["result"] = true;
                            break;
                    }
                    responseTable["data"] = setDataAction;
                    AgentLogger.Instance.Log.DebugFormat("Communication status is.. {0}", status.Status.CodeType.ToString());
                }
            }
            return JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
        }

        public void StopAgentService(AgentIdentifier agentId)
        {
        }


        /// <summary>
        /// Queues one payload from a web agent and returns the agent's status. The skip test uses
        /// the current configuration without refreshing it first. The checks run in order: a
        /// skipped application or a null commService gets code 900, and a lost connection gets code
        /// -1 through SendResponse.
        /// </summary>
        public ServiceResult SendAgentId(AgentIdentifier id)
        {
            Hashtable ioTable = new Hashtable();
            ServiceResult response = new ServiceResult();
            if (configManager.GetCurrentConfig<IAppFilterSettingsConfig>().IsSkipApplication(id.Name))
            {
                ioTable["result"] = false;
                ioTable["response-code"] = 900;
                response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(ioTable);
                return response;
            }
            if (commService != null)
            {
                AgentLogger.Instance.Log.DebugFormat("Agent {0} has sent data. Name: {1}", id.AgentUniqueId.ToString(), id.Name);
                ioTable["result"] = true;
                // This answer goes through SendResponse, so a known collector status can replace
                // the -1.
                if (commService.IsConnectionSucessful == false)
                {
                    ioTable["result"] = false;
                    ioTable["response-code"] = -1;
                    response.ResultData = SendResponse(ioTable);
                    return response;
                }
                // While the service is disabled, payloads are dropped but the call still returns
                // normally, with the status mapping applied.
                if (enableService)
                {
                    // Payload contents reach the log only when debug logging and
                    // ProtectedDebugMode are both on.
                    if (AgentLogger.Instance.Log.IsDebugEnabled && configManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
                    {
                        AgentLogger.Instance.Log.DebugFormat("Agent received data.. {0} - {1}", id.Operation, id.StringData);
                    }

                    if (id.Operation == "data")
                    {
                        try
                        {
                            // The lock is needed because Execute dequeues from this queue on its
                            // own thread.
                            lock (containerLock)
                            {
                                metricContainer.Enqueue(id);
                            }
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.DebugFormat("Exception while adding agentId to metricContainer {0}.", ex.Message);
                            AgentLogger.Instance.Log.DebugFormat("st: {0}", ex.StackTrace.ToString());
                        }
                    }
                    else
                    {
                        lock (containerLock)
                        {
                            traceContainer.Enqueue(id);
                        }
                    }
                }
                // Makes sure Execute always has at least one metric item after a connected call.
                // For example, a trace call that arrives while the metric queue is empty leaves
                // one "data" item with an empty StringData in it.
                lock (containerLock)
                {
                    if (metricContainer.Count == 0)
                    {
                        metricContainer.Enqueue(new AgentIdentifier() { StringData = string.Empty, Operation = "data" });
                    }
                }
            }
            else
            {
                ioTable["result"] = false;
                ioTable["response-code"] = 900;
            }
            response.ResultData = SendResponse(ioTable);
            return response;
        }

        /// <summary>
        /// Returns the configuration maps for an agent, refreshing them at most once per Execute
        /// cycle. The early refusals, code 900 for an invalid id or a shut-down manager and -1 for
        /// no connection, are built directly without SendResponse.
        /// </summary>
        public ServiceResult CheckConfiguration(string agentUniqueId)
        {
            Hashtable ioTable = new Hashtable();
            ServiceResult response = new ServiceResult();

            if (agentUniqueId == Guid.Empty.ToString())
            {
                ioTable["result"] = false;
                ioTable["response-code"] = 900;
                response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(ioTable);
                return response;
            }
            // configManager is null after ShutDown, so a shut-down service answers with code 900
            // here.
            if (configManager == null)
            {
                ioTable["result"] = false;
                ioTable["response-code"] = 900;
                response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(ioTable);
                return response;
            }
            if (commService.IsConnectionSucessful == false)
            {
                ioTable["result"] = false;
                ioTable["response-code"] = -1;
                response.ResultData = JSONAdaptor.JSONFormatter.Instance.ToJSON(ioTable);
                return response;
            }
            // checkConfig is set back to true only by Execute after each Send. Repeated calls
            // within one cycle therefore reuse the configuration that is already loaded.
            if (checkConfig)
            {
                //update the apps config before sending..
                configManager.RefreshConfiguration();
                checkConfig = false;
            }
            // Runs after the refresh so it can compare the freshly loaded app-filter settings with
            // the previous ones.
            RecycleAppPools();

            // The answer carries both maps under these keys before SendResponse adds the status
            // fields.
            ioTable["custom_config_info"] = configManager.GetConfigMap();
            ioTable["agent_specific_info"] = configManager.GetConfigMapToSend();
            response.ResultData = SendResponse(ioTable);
            return response;
        }
        #region IJobExecuter Members

        /// <summary>
        /// Method called when this Job gets executed by the scheduler. Thisd is called for every time interval
        /// </summary>
        public void Execute()
        {
            // Every exception below is caught once, here, which ends the loop and returns from
            // Execute. Nothing in this method restarts it.
            try
            {
                Thread.Sleep(initialDelay);//allow web agent to start before light-data get sent. so that initial agent start time can be determined.
                // Collects each distinct ApplicationPath seen during this run. It is never cleared
                // between cycles.
                List<string> processedAppNames = new List<string>();
                // Grows by one each cycle while the collector reports AgentDelete or AgentInvalid,
                // and goes back to zero on any other state.
                int retryCount = 0;
                while (IsAlive)
                {
                    if (metricContainer.Count > 0)
                    {
                        try
                        {
                            AgentLogger.Instance.Log.DebugFormat("Metric container count: {0}", metricContainer.Count.ToString());
                            MetricJSONConverter converter = new MetricJSONConverter();
                            // Counting down from a snapshot of Count leaves items that arrive
                            // during the drain for the next cycle. For example, if 3 items are
                            // queued at the start and 2 arrive meanwhile, 3 are converted and 2
                            // stay queued.
                            for (int i = metricContainer.Count; i > 0; i--)
                            {
                                AgentIdentifier id;
                                lock (containerLock)
                                {
                                    id = metricContainer.Dequeue();
                                }
                                if (id != null)
                                {
                                    if (processedAppNames.Contains(id.ApplicationPath) == false)
                                    {
                                        processedAppNames.Add(id.ApplicationPath);
                                    }
                                    // Converts the payload into the metric store, which
                                    // FillMetricsFromStore then reads during Send.
                                    converter.ConvertToMetric(id.StringData, configManager.GetCurrentConfig<IAgentConfig>());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Exception while iterating metricContainer: {0}", ex.Message);
                            AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
                        }
                    }
                    // Runs every cycle, even when nothing was converted. Send then sends an empty
                    // payload instead.
                    Send(null, null);

                    // Lets the next CheckConfiguration call refresh configuration again.
                    checkConfig = true;

                    // Pushes the agent configuration to the collector whenever the manager reports
                    // a modification.
                    if (configManager.GetIsConfigModified())
                    {
                        AgentLogger.Instance.Log.Debug("Configuration Modified.. Sending configuration..");
                        commService.CommProtocol.SendAgentConfig(null, null);
                    }

                    IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
                    if (agentConfig != null)
                    {
                        // The interval is passed to Thread.Sleep(int), which takes milliseconds,
                        // so a value of 60000 means a 60-second pause. The cast on the sleep line
                        // drops any fraction.
                        float sleepDuration = agentConfig.CollectorInfo.DataCollectionInterval;
                        if (commService.CommunicationStatus.Status.CodeType == ResponseCodeType.AgentDelete
                            || commService.CommunicationStatus.Status.CodeType == ResponseCodeType.AgentInvalid)
                        {
                            // While the agent is marked for deletion or invalid, the pause comes
                            // from AgentUtility.GetConnectionRetryInterval instead, with
                            // retryCount rising each cycle, for example 0, 1, 2.
                            sleepDuration = AgentUtility.GetConnectionRetryInterval(retryCount++);
                        }
                        else
                        {
                            retryCount = 0;
                        }
                        AgentLogger.Instance.Log.InfoFormat("Sleeping for {0} ms", sleepDuration);
                        Thread.Sleep((int)sleepDuration);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in execute: {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Returns at most one entry, the Communicate result of the manager given by
        /// MetricsController.ChangeMetricManager. That manager is cleared whether or not it could
        /// communicate. While the service is disabled, the list is empty and the store is left
        /// untouched.
        /// </summary>
        List<object> FillMetricsFromStore()
        {
            List<object> metricDatas = new List<object>();
            if (enableService)
            {
                IMetricManager dataMetric = MetricsController.ChangeMetricManager();
                if (dataMetric.CanCommunicate)
                {
                    AgentLogger.Instance.Log.Debug("Adding metrics from store...");
                    metricDatas.Add(dataMetric.Communicate());
                }
                dataMetric.Clear();
            }
            return metricDatas;
        }
        /// <summary>
        /// Method used to send the data to FEI
        /// </summary>
        /// <param name="communicator"></param>
        /// <param name="addnInfo"></param>
        public void Send(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            // Sends at most one metric payload, then drains the trace queue, then queues an update
            // reschedule. Whatever happens, the finally block runs the log-level rule.
            try
            {
                bool result = false;
                List<object> metricList = FillMetricsFromStore();

                if (metricList == null)
                {
                    AgentLogger.Instance.Log.CriticalError("Metriclist is null.");
                    return;
                }

                // With no metrics and no queued traces, a placeholder whose payload is the JSON of
                // an empty list is sent anyway, and emptySendCount grows. Any real data resets the
                // count and marks the rule context as having received data.
                if (metricList.Count == 0 && traceContainer.Count == 0)
                {
                    metricList.Add(new AgentIdentifier() { StringData = JSONAdaptor.JSONFormatter.Instance.ToJSON(new List<object>()), Operation = "data" });
                    emptySendCount++;
                }
                else
                {
                    emptySendCount = 0;
                    loglevelUpdateRule.Context["IsDataReceived"] = true;
                }

                try
                {
                    if (metricList.Count > 0)
                    {
                        // FillMetricsFromStore adds at most one item, so a larger list is only
                        // logged and just the first item is sent.
                        if (metricList.Count > 1)
                        {
                            AgentLogger.Instance.Log.CriticalErrorFormat("metric list cannot be more than 1. Count: {0}", metricList.Count.ToString());
                        }
                        if (metricList[0] != null)
                        {
                            // Metric sends pass null as the last argument, while trace sends pass
                            // enableService.
                            ICommunicationStatus status = commService.CommProtocol.Send("data", metricList[0], null);
                            result = HandleSendResponse(status);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed metric send is logged here so the trace queue is still drained.
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception while sending DATA in single-instance. Msg: {0}", ex.Message);
                }

                if (traceContainer == null)
                {
                    AgentLogger.Instance.Log.CriticalError("traceContainer is null.");
                    return;
                }

                // Stops at the first null status; the items not yet sent, and those queued
                // meanwhile, stay queued for the next cycle.
                for (int i = traceContainer.Count; i > 0; i--)
                {
                    if (traceContainer != null)
                    {
                        AgentIdentifier id;
                        lock (containerLock)
                        {
                            id = traceContainer.Dequeue();
                        }
                        if (id != null)
                        {
                            // HandleSendResponse returns true for any non-null status, whatever
                            // its code type. The item that got a null status has already been
                            // dequeued and is not put back.
                            ICommunicationStatus status = commService.CommProtocol.Send(id.Operation, id.StringData, enableService);
                            result = HandleSendResponse(status);
                            if (result == false)
                            {
                                break;
                            }
                            continue;
                        }
                        AgentLogger.Instance.Log.WarnFormat("AgentIdentifier is null");
                    }
                }

                // Runs on a thread-pool thread, which waits one second before rescheduling with
                // the current updater config. This step is skipped when an exception or the null
                // check ends the method early.
                ThreadPool.QueueUserWorkItem(InvokeReScheduleUpdate, configManager.GetCurrentConfig<IUpdaterConfig>());
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error while sending from service, err msg {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("Error while sending from service, Stack trace {0}", ex.StackTrace);
            }
            finally
            {
                // Runs after every send, including the early returns and failed sends.
                loglevelUpdateRule.ExecuteRule();
            }
            return;
        }

        /// <summary>
        /// Recycle the App pools when agentconfig file changes.
        /// This will trigger automatic injection by the FEI.
        /// App pool recycle will be done only if the app filter is enabled in the agent
        /// </summary>
        private void RecycleAppPools()
        {
            // Recycling happens only when the app-filter settings changed and filtering is on. The
            // sites to recycle come from comparing the previous and current MonitoredAppNames.
            if (configManager.GetIsConfigModified<IAppFilterSettingsConfig>() && configManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter)
            {
                WebServerManager.Util.RecycleUtility.RecycleAppPools(AgentUtility.GetSitesToBeRecycled(configManager.GetPrevConfig<IAppFilterSettingsConfig>().MonitoredAppNames,
                    configManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames), false);
            }
        }

        /// <summary>
        /// Based on Communication Status code prepare the agent to Shutdown or restore to normal state
        /// </summary>
        /// <param name="communicationStatus"></param>
        private bool HandleSendResponse(ICommunicationStatus communicationStatus)
        {
            // A null status is the only case that returns false. That is what stops Send's trace
            // loop.
            if (communicationStatus == null)
            {
                return false;
            }
            switch (communicationStatus.Status.CodeType)
            {
                // These states stop configuration sending, record the status on the communication
                // service and shut the agent down. Unlike SendResponse, this path treats Exception
                // as a shutdown too.
                case ResponseCodeType.LicenseExpired:
                case ResponseCodeType.LicenseInstancesExceeded:
                case ResponseCodeType.InsufficientCredits:
                case ResponseCodeType.AgentShutdown:
                case ResponseCodeType.Exception:
                    configManager.SetCanSendConfig(false);
                    commService.UpdateStatus(communicationStatus);
                    ShutDown(communicationStatus.Status);
                    break;
                // NotConnected and Empty change no state but still count as a successful send.
                case ResponseCodeType.NotConnected:
                    break;
                case ResponseCodeType.AgentDelete:
                case ResponseCodeType.AgentInvalid:
                    // Deletion follows the same CanDeleteInstance rule as SendResponse. The
                    // non-deleting branch disables queuing instead of shutting down.
                    if (AgentUtility.CanDeleteInstance(AgentUtility.GetInfoFilePath(null)) == true)
                    {
                        AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Now shutting down.");
                        configManager.SetCanSendConfig(false);
                        commService.UpdateStatus(communicationStatus);
                        ShutDown(communicationStatus.Status);
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Will be shut down soon.");
                        configManager.SetCanSendConfig(false);
                        commService.UpdateStatus(communicationStatus);
                        enableService = false;
                    }
                    break;
                // Unmanaged agents keep running but stop queuing and sending configuration until a
                // healthy state arrives.
                case ResponseCodeType.UnManageAgent:
                    configManager.SetCanSendConfig(false);
                    commService.UpdateStatus(communicationStatus);
                    enableService = false;
                    break;
                case ResponseCodeType.ManageAgent:
                case ResponseCodeType.LicenseOk:
                case ResponseCodeType.ConfigUpdated:
                // This is the only code path that turns enableService back on and allows
                // configuration sending again.
                case ResponseCodeType.Normal:
                    configManager.SetCanSendConfig(true);
                    commService.UpdateStatus(communicationStatus);
                    enableService = true;
                    break;
                case ResponseCodeType.Empty:
                    break;
            }

            AgentLogger.Instance.Log.DebugFormat("Communication status after Send.. {0}, Enable service {1}", communicationStatus.Status.CodeType.ToString(), configManager.GetCanSendConfig());
            return true;
        }
        #endregion

        #region IService Members
        /// <summary>
        /// Shuts down the service.
        /// </summary>
        /// <param name="status">Communication Status object</param>
        public void ShutDown(IResponseCode status)
        {
            // Clearing IsAlive ends Execute's loop after its current cycle. Both queues are
            // emptied so nothing queued is sent afterwards.
            IsAlive = false;
            enableService = false;
            metricContainer.Clear();
            traceContainer.Clear();
            commService.Stop(null);
            // Marks the info file, so a later InitializeService call sees the shutdown and does
            // not create commService.
            AgentUtility.ShutdownInstance(AgentUtility.GetInfoFilePath(string.Empty));
            if (configManager != null)
            {
                configManager.StopListening();
                // Later calls see the null manager. CheckConfiguration, for example, then answers
                // with code 900.
                configManager = null;
            }
            AgentLogger.Instance.Log.CriticalError("Agent service is shutting down. No more communication will take place. Instance may have been deleted/license expired/exception received from collector");

            // The logger is shut down before the record is written, which is why the record goes
            // straight to a file.
            AgentLogger.Instance.Log.Shutdown();
            try
            {
                // Appends a line with local time in general date format, instance id, code, code
                // type and message. Any file error is swallowed so shutdown still completes.
                string shutdownLog = Path.Combine(AgentUtility.GetDotNetAgentPath(), "shutdown.log");
                if (status != null)
                {
                    File.AppendAllText(shutdownLog, string.Format("{0:G} {1} (single instance) Agent shutdown - Code :{2} ; Type: {3} \r\nMessage {4}\r\n ", DateTime.Now, status.InstanceId, status.Code, status.CodeType, status.Message));
                }
                else
                {
                    File.AppendAllText(shutdownLog, string.Format("{0:G} Single instance Agent shutdown status : null", System.DateTime.Now));
                }
            }
            catch (Exception)
            { }

        }

        #endregion

        #region IService Members

        public void UninstallAgent()
        {
        }

        #endregion

        #region Agent update
        /// <summary>
        /// Resets the stored update status, merges the event data into the configuration, and
        /// schedules the update with the updater config as refreshed by that merge. Any failure is
        /// logged as critical and leaves the schedule unchanged.
        /// </summary>
        private void ResponseManager_UpdateAvailable(object sender, UpdateEventArgs e)
        {
            if (updaterService == null)
            {
                return;
            }
            AgentLogger.Instance.Log.Info("UpdateAvailable for single instance");
            try
            {
                AgentLogger.Instance.Log.Debug(JSONAdaptor.JSONFormatter.Instance.ToJSON(e.Data));
                updateInfo.SetStatus(0);
                configManager.UpdateConfiguration(e.Data);
                IUpdaterConfig updaterConfig = configManager.GetCurrentConfig<IUpdaterConfig>();
                AgentLogger.Instance.Log.Debug(JSONAdaptor.JSONFormatter.Instance.ToJSON(e.Data));
                updaterService.ScheduleUpdate(e.Data, updaterConfig, configManager);
                UpdateStatus();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing configuration : {0}", ex);
            }
        }
        /// <summary>
        /// Cancels the pending update and records the new status. The updater service must exist.
        /// </summary>
        private void ResponseManager_UpdateCancelled(object sender, EventArgs e)
        {
            if (updaterService == null)
            {
                return;
            }
            AgentLogger.Instance.Log.Info("UpdateCancelled for single instance");
            updaterService.CancelUpdate();
            UpdateStatus();
        }
        /// <summary>
        /// Once connected, the updater reads the stored update status, but only when both update
        /// objects exist.
        /// </summary>
        private void commService_Connected(object sender, EventArgs e)
        {
            //intialize the status and check if the agent is updated
            if (updateInfo != null && updaterService != null)
            {
                updaterService.InitializeStatus(updateInfo);
            }
        }
        /// <summary>
        /// Waits one second on the thread-pool thread before rescheduling. The argument is cast
        /// with as, so a wrong type becomes null and nothing is rescheduled.
        /// </summary>
        private void InvokeReScheduleUpdate(object configObject)
        {
            Thread.Sleep(1000);
            ReScheduleUpdate(configObject as IUpdaterConfig);
        }
        private void ReScheduleUpdate(IUpdaterConfig config)
        {
            if (config == null || updaterService == null)
            {
                return;
            }
            AgentLogger.Instance.Log.DebugFormat("Rescheduling update : {0}", config.PrintConfig());
            // The instance id is null when the protocol exposes no instance info.
            updaterService.ReScheduleUpdate(GetInstanceInfo()?.InstanceId, configManager);
            UpdateStatus();
        }
        private void UpdateStatus()
        {
            UpdateStatus(GetInstanceInfo());
        }
        /// <summary>
        /// agentInfo serves only as a presence check; the updater is given updateInfo.
        /// </summary>
        private void UpdateStatus(IAgentInstanceInfo agentInfo)
        {
            if (agentInfo == null || updaterService == null)
            {
                return;
            }
            updaterService.UpdateStatus(updateInfo);
        }

        /// <summary>
        /// Only an HTTP communication protocol exposes instance info. Any other protocol gives
        /// null, which turns UpdateStatus into a no-op.
        /// </summary>
        private IAgentInstanceInfo GetInstanceInfo()
        {
            if (commService == null || commService.CommProtocol == null)
            {
                return null;
            }
            IHttpCommunicationProtocol protocol = commService.CommProtocol as IHttpCommunicationProtocol;
            if (protocol == null)
            {
                return null;
            }
            return protocol.AgentInstanceInfo;
        }

        #endregion

        #region IThreadDataSender Members
        /// <summary>
        /// Method used to send the thread data immediately or in next send interval
        /// </summary>
        /// <param name="communicator"></param>
        /// <param name="addnInfo"></param>
        public void SendThreadProfileData(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            return;
        }

        public ServiceResult SendThreadData(AgentIdentifier agentId)
        {
            return null;
        }

        #endregion

        #region IExceptionSender Members

        public ServiceResult SendException(AgentIdentifier agentId)
        {
            return null;
        }

        /// <summary>
        /// method used to send the exception immedidately or in next send interval
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="addnInfo"></param>
        public void SendException(IException exception, Object addnInfo)
        {
            return;
        }

        #endregion

        #region IRumDataSender Members

        public ServiceResult SendRUMData(AgentIdentifier id)
        {
            return null;
        }

        public void SendRUMData(IRUMMetaDataManager rumMetaDataManager, object addnInfo)
        {
        }
        #endregion
    }
}
