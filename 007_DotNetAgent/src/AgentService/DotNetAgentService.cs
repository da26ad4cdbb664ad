/*
 * Hosts one shared WCF service object that agents call to start, push data and poll configuration.
 * It buffers their payloads in a metric queue and a trace queue and forwards them to a collector.
 * InitializeService must run first: it builds the configuration manager, logger, application
 * filter, communication service and updater, or stops early if the instance was already marked as
 * shut down. StartAgentService creates the queues, SendAgentId fills them under metricLock and
 * traceLock, and Execute loops: it converts queued metrics, calls Send, then sleeps for the
 * configured interval. Collector status codes become JSON replies in SendResponse and
 * HandleSendResponse, and some codes trigger ShutDown. Update events from the response manager
 * drive the updater service.
 */
namespace DotNetAgent.AgentService
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading;
    using System.Diagnostics;
    using System.IO;
    using DotNetAgent.BasicTypes;
    using WelreRel.DotNetAgent.BasicTypes.Logging;
    using DotNetAgent.BasicTypes.Communication;
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Services;
    using WelreRel.DotNetAgent.Logging;
    using DotNetAgent.Communication;
    using DotNetAgent.Config;
    using DotNetAgent.Util;
    using DotNetAgent.Metrics;
    using JSONAdaptor;
    using DotNetAgent.BasicTypes.Managers;
    using DotNetAgent.BasicTypes.Protocol;

    /// <summary>
    /// InstanceContextMode.Single makes WCF route every call to this one object, so its fields are
    /// reached at the same time from request threads and from the thread running Execute.
    /// IncludeExceptionDetailInFaults returns exception details to callers inside faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DotNetAgentService : IDotNetAgentService, ISender, IJobExecuter, IThreadAliveReporter, IShutdownHandler
    {
        /// <summary>
        /// Initializes a new instance of the DotNetAgentService class
        /// Only One instance of this class will exist
        /// </summary>
        public DotNetAgentService()
        {
            AgentLogger.Instance.Log.Debug("DotNetAgentService ctor");
            // In .NET Framework a thread's Name can be assigned only once, so the thread that
            // constructs this object must not already have a name.
            Thread.CurrentThread.Name = "DotNetAgentServiceThread";
        }

        /// <summary>
        /// Gets or sets the agent has already been started from another agent
        /// </summary>
        private bool HasAgentStarted { get; set; }

        /// <summary>
        /// Gets or sets trace data container
        /// </summary>
        private Queue<AgentIdentifier> traceContainer;

        /// <summary>
        /// Gets or sets metric data container
        /// </summary>
        private Queue<AgentIdentifier> metricContainer;

        /// <summary>
        /// Guards access to metricContainer
        /// </summary>
        private readonly object metricLock = new object();

        /// <summary>
        /// Guards access to traceContainer
        /// </summary>
        private readonly object traceLock = new object();

        /// <summary>
        /// Gets or sets communication service
        /// </summary>
        private IAgentCommunicationService commService;

        /// <summary>
        /// Gets or sets configuration manager
        /// </summary>
        private IConfigurationManager configManager;

        /// <summary>
        /// Gets ConfigFile path
        /// </summary>
        public string ConfigFile { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the thread is running
        /// </summary>
        public bool IsAlive { get; set; } 

        /// <summary>
        /// Gets a value indicating whether connection has been established with the collector
        /// </summary>
        public bool IsConnectionSucessful
        {
            get
            {
                // commService is null before InitializeService runs, and also when
                // InitializeService returned early after finding a shutdown marker, so this
                // reports false instead of throwing.
                if (commService == null)
                {
                    return false;
                }

                return commService.IsConnectionSucessful;
            }
        }

        /// <summary>
        /// Gets a value indicating whether can execute or not
        /// </summary>
        public bool CanExecute
        {
            get
            {
                // Returns true unconditionally, so executing never depends on service state.
                return true;
            }
        }

        /// <summary>
        /// Gets or sets an int value used to count number of empty metrics sent while 
        /// sending Metrics in multi instance 
        /// </summary>
        private volatile int emptySendCount;

        /// <summary>
        /// Initial delay used when agent service is loaded after shutdown due to exception, but the instance 
        /// is in enabled state.
        /// This is done so that the other agent instances can start and accept metrics
        /// </summary>
        private readonly TimeSpan initialDelay = new TimeSpan(0, 0, 0, 0, 15000);

        /// <summary>
        /// whether sending should be enabled based on the communication response
        /// </summary>
        private volatile bool enableService = true;

        /// <summary>
        /// Service to check for updates and perform automatic update of the agent
        /// </summary>
        private IUpdaterService updaterService;

        /// <summary>
        /// Update information 
        /// </summary>
        private IUpdateInfo updateInfo;

        /// <summary>
        /// Initializes service
        /// </summary>
        /// <param name="configDir">Configuration directory path</param>
        public void InitializeService(string configDir)
        {
            // The path is resolved first because the shutdown check below reads the marker that
            // ShutDown writes through AgentUtility.ShutdownInstance for this same path.
            string instancePath = AgentUtility.GetInfoFilePath(string.Empty);
            // Only records the path for the ConfigFile property; the configuration manager is
            // built from the directory itself.
            this.ConfigFile = Path.Combine(configDir, "calterio.conf");

            this.configManager = new ConfigurationManager(configDir);
            // The handler is attached before the first configuration read. Later refreshes then
            // reach configManager_ConfigRefreshed, which adjusts log levels.
            configManager.ConfigRefreshed += new EventHandler<EventArgs>(configManager_ConfigRefreshed);

            configManager.GetCurrentConfig<IAgentConfig>(); //Refreshes configuration and make sure to load configuration at least once

            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);
            // log4net is chosen as the backend before ConfigureLogger applies the loaded
            // IAgentConfig to the shared AgentLogger and AgentLoggerConfig singletons.
            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, configManager.GetCurrentConfig<IAgentConfig>());

            // StartAgentService and SendAgentId consult this filter through SkipApplication, and
            // Execute reloads it each cycle with ReInitialize so configuration changes take
            // effect.
            AppFilter.Initialize(configManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames.Values, configManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter);

            // If a previous ShutDown marked this instance, initialization stops here and
            // commService, updaterService and updateInfo stay null. From then on StartAgentService
            // replies result false, SendAgentId replies CODE_900 and CheckConfiguration replies
            // CODE_MINUS_ONE.
            if (AgentUtility.IsInstanceShutdown(instancePath))
            {
                configManager.StopListening();
                AgentLogger.Instance.Log.CriticalError("Agent service is shutting down. No more communication will take place. Instance may have been deleted/license expired/exception received from collector");
                return;
            }

            // The communication service receives this object, which also implements ISender,
            // IShutdownHandler and IThreadAliveReporter, together with the shared configuration
            // manager.
            this.commService = new AgentCommunicationService(this, configManager);
            this.commService.CommProtocol.ResponseManager.UpdateCancelled += new EventHandler(ResponseManager_UpdateCancelled);
            // Update notifications carried in collector responses are routed to
            // ResponseManager_UpdateCancelled and ResponseManager_UpdateAvailable.
            this.commService.CommProtocol.ResponseManager.UpdateAvailable += new EventHandler<UpdateEventArgs>(ResponseManager_UpdateAvailable);
            (this.commService as AgentCommunicationService).Connected += new EventHandler(commService_Connected);

            // initialize update service
            updaterService = new UpdateService();
            // The updater is rooted at the application path; the update handlers below return
            // early while updaterService is still null.
            updaterService.InitializeService(AgentUtility.GetAppPath());

            // updateInfo holds update status at its own file path. ResponseManager_UpdateAvailable
            // and commService_Connected reset it with SetStatus(0) before status is reported.
            updateInfo = new UpdateInfo(AgentUtility.GetUpdateInfoPath());

            // set instance as connected
            configManager.SetCanSendConfig<IAgentConfig>(true);
            // Both configuration kinds start as sendable. HandleSendResponse turns them off for
            // shutdown and unmanage codes and back on for normal codes.
            configManager.SetCanSendConfig<IUpdaterConfig>(true);

            AgentLogger.Instance.Log.Info("Configuration initialized.");
        }

        /// <summary>
        /// Update AgentLogConfig when config is refreshed
        /// </summary>
        private void configManager_ConfigRefreshed(object sender, EventArgs e)
        {
            // Both the previous and the current IAgentConfig are passed, so UpdateLogLevel can
            // compare the two.
            AgentLogger.Instance.UpdateLogLevel(configManager.GetPrevConfig<IAgentConfig>(), configManager.GetCurrentConfig<IAgentConfig>());
        }

        /// <summary>
        /// Start Communication
        /// </summary>
        private void StartCommunication()
        {
            // Nothing starts when InitializeService stopped at the shutdown check;
            // StartAgentService then reports result false.
            if (commService != null)
            {
                this.commService.Start(null);
            }
        }

        /// <summary>
        /// Initializes containers
        /// </summary>
        private void Init()
        {
            // Each call replaces both queues. Init runs only while HasAgentStarted is false, so a
            // start made while commService is null repeats it on the next call. SendAgentId,
            // Execute and ShutDown use the queues without null checks, so StartAgentService must
            // have run first.
            this.traceContainer = new Queue<AgentIdentifier>();
            this.metricContainer = new Queue<AgentIdentifier>();
        }

        /// <summary>
        /// Starts agent Service
        /// </summary>
        /// <param name="agentId">Id of the agent which starts agent Services</param>
        /// <returns>Status of the start operation</returns>
        public ServiceResult StartAgentService(AgentIdentifier agentId)
        {
            var responseTable = new Hashtable();
            var serviceResult = new ServiceResult();

            // Filtered applications get result false with CODE_900. That JSON is built directly,
            // bypassing SendResponse, so no collector status is merged in and no shutdown can be
            // triggered from this path.
            if (AppFilter.SkipApplication(agentId.AgentUniqueId, agentId.Name))
            {
                AgentLogger.Instance.Log.InfoFormat("Skipping agent Id: {0}, Name: {1}", agentId.AgentUniqueId.ToString(), agentId.Name);

                responseTable["result"] = false;
                responseTable["response-code"] = ResponseCode.CODE_900;
                serviceResult.ResultData = JSONFormatter.Instance.ToJSON(responseTable);
                return serviceResult;
            }

            AgentLogger.Instance.Log.InfoFormat("Starting agent agent Id: {0}, Name: {1}", agentId.AgentUniqueId.ToString(), agentId.Name);

            try
            {
                // Only the first start, or a retry after one where commService was null, creates
                // the queues and starts communication. Later calls just report the current
                // connection state.
                if (!HasAgentStarted)
                {
                    this.Init();

                    AgentLogger.Instance.Log.InfoFormat("Starting agent from {0}, agent Id: {1}, Name: {2}", this.GetType().ToString(), agentId.AgentUniqueId.ToString(), agentId.Name);

                    this.StartCommunication();

                    // Defaults to false and becomes true only if the connection already succeeded
                    // right after Start. SendResponse may still override it.
                    responseTable["result"] = false;
                    if (commService != null)
                    {
                        if (commService.IsConnectionSucessful)
                        {
                            responseTable["result"] = true;
                        }

                        // Set even when the connection has not succeeded yet. Later calls
                        // therefore take the else branch and report CODE_MINUS_ONE until the
                        // connection comes up.
                        this.HasAgentStarted = true;
                    }
                }
                else
                {
                    if (commService != null)
                    {
                        if (commService.IsConnectionSucessful)
                        {
                            responseTable["result"] = true;
                        }
                        else
                        {
                            responseTable["result"] = false;
                            // Tells the caller the collector is unreachable, the same code
                            // SendAgentId and CheckConfiguration use when not connected.
                            responseTable["response-code"] = ResponseCode.CODE_MINUS_ONE;
                        }
                    }
                    else
                    {
                        responseTable["result"] = false;
                        responseTable["response-code"] = ResponseCode.CODE_900;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message and type are placed under data.exception. SendResponse
                // replaces the data entry whenever a communication status exists, so these details
                // reach the caller only when commService or its status is null.
                AgentLogger.Instance.Log.ErrorFormat("Error in starting agent from {0}, {1}", this.GetType().ToString(), ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());

                var dataTable = new Hashtable();
                responseTable["result"] = false;
                var errorTable = new Hashtable();
                errorTable["message"] = ex.Message;
                errorTable["Error"] = ex.GetType().ToString();
                dataTable["exception"] = errorTable;
                responseTable["data"] = dataTable;
            }

            // The reply passes through SendResponse, which can override result and response-code
            // from the collector status, or shut the instance down.
            serviceResult.ResultData = this.SendResponse(responseTable);
            return serviceResult;
        }

        /// <summary>
        /// Sends response to the agent
        /// </summary>
        /// <param name="responseTable">response received from collector</param>
        /// <returns>json response string to agent</returns>
        private string SendResponse(Hashtable responseTable)
        {
            // A null table is replaced by one with result false, so a reply is still produced.
            if (responseTable == null)
            {
                AgentLogger.Instance.Log.DebugFormat("responseTable is null. ST: {0}", new StackTrace().ToString());
                responseTable = new Hashtable();
                responseTable["result"] = false;
            }

            // msgHash becomes the data entry for every known status, holding the status message
            // when a case sets one.
            var msgHash = new Hashtable();
            if (commService != null)
            {
                ICommunicationStatus commStatus = commService.CommunicationStatus;
                if (commStatus != null)
                {
                    switch (commStatus.Status.CodeType)
                    {
                        // Empty forces result true even if the caller set false. For example, a
                        // first StartAgentService before connecting sets false, and an Empty
                        // status turns the reply into true with no response-code.
                        case ResponseCodeType.Empty:
                            responseTable["result"] = true;
                            break;
                        case ResponseCodeType.NotConnected:
                        case ResponseCodeType.InstanceAddFailed:
                        // These states are reported with the collector's own code, but the
                        // instance keeps running and can recover on a later status.
                        case ResponseCodeType.UnManageAgent:
                            AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                            responseTable["result"] = false;
                            responseTable["response-code"] = commStatus.Status.Code;
                            msgHash["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            break;
                        case ResponseCodeType.LicenseExpired:
                        case ResponseCodeType.LicenseInstancesExceeded:
                        case ResponseCodeType.InsufficientCredits:
                        case ResponseCodeType.AgentShutdown:
                        // These codes also call ShutDown, so this reply, carrying the code, is the
                        // last before the instance stops accepting data.
                        case ResponseCodeType.AgentDelete:
                            AgentLogger.Instance.Log.DebugFormat("Agent is {0} - {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Code.ToString());
                            responseTable["result"] = false;
                            responseTable["response-code"] = commStatus.Status.Code;
                            msgHash["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            this.ShutDown(commStatus.Status);
                            break;
                        case ResponseCodeType.ManageAgent:
                        case ResponseCodeType.LicenseOk:
                        case ResponseCodeType.ConfigUpdated:
                        // Success codes force result true and add the code, overriding a false set
                        // by the caller.
                        case ResponseCodeType.Normal:
                            responseTable["result"] = true;
                            responseTable["response-code"] = commStatus.Status.Code;
                            msgHash["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            break;
                        // The caller receives CODE_900 rather than the collector's code. ShutDown
                        // is not called here; for this code it happens in HandleSendResponse after
                        // a send.
                        case ResponseCodeType.Exception:
                            AgentLogger.Instance.Log.DebugFormat("Agent received exception from collector.. Instance will shutdown {0}-{1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Message);
                            responseTable["result"] = false;
                            responseTable["response-code"] = ResponseCode.CODE_900;
                            msgHash["message"] = "Agent status is " + commService.CommunicationStatus.Status.Message;
                            break;
                        // Unlisted code types leave result and response-code as the caller built
                        // them; data is still set to the empty msgHash.
                        default:
                            break;
                    }

                    // Overwrites any data entry the caller added, such as the exception details
                    // from StartAgentService.
                    responseTable["data"] = msgHash;
                    AgentLogger.Instance.Log.DebugFormat("Communication status is.. {0}", commStatus.Status.CodeType.ToString());

                }
            }

            return 
                JSONAdaptor.JSONFormatter.Instance.ToJSON(responseTable);
        }

        /// <summary>
        /// Stops agent service
        /// </summary>
        /// <param name="agentId">Id of the agent which stops collector connection</param>
        public void StopAgentService(AgentIdentifier agentId)
        {
        }

        /// <summary>
        /// Sends data to server
        /// </summary>
        /// <param name="id">object that encapsulates data and operation</param>
        /// <returns>Success or failure of send operation</returns>
        public ServiceResult SendAgentId(AgentIdentifier id)
        {
            var responseTable = new Hashtable();
            var serviceResult = new ServiceResult();

            // Filtered applications are answered with CODE_900 directly, as in StartAgentService,
            // and their payload is not queued.
            if (AppFilter.SkipApplication(id.AgentUniqueId, id.Name))
            {
                responseTable["result"] = false;
                responseTable["response-code"] = ResponseCode.CODE_900;
                serviceResult.ResultData = JSONFormatter.Instance.ToJSON(responseTable);
                return serviceResult;
            }

            if (commService != null)
            {
                AgentLogger.Instance.Log.DebugFormat("Agent {0} has sent data. Name: {1}", id.AgentUniqueId.ToString(), id.Name);
                responseTable["result"] = true;
                // The connection is checked before anything is queued, so nothing is buffered
                // while the collector is unreachable. The caller gets result false with
                // CODE_MINUS_ONE.
                if (!commService.IsConnectionSucessful)
                {
                    //Connection is not sucessful after some retries.
                    //send result as false so that the agent can disable itself
                    responseTable["result"] = false;
                    responseTable["response-code"] = ResponseCode.CODE_MINUS_ONE;
                    serviceResult.ResultData = this.SendResponse(responseTable);
                    return serviceResult;
                }

                // enableService is false after an UnManageAgent status or a ShutDown. The payload
                // is then dropped, but a normal reply is still built.
                if (this.enableService)
                {
                    AgentLogger.Instance.Log.DebugFormat("Agent received data.. {0} - {1}", id.Operation, id.StringData); 
                    // Only the "data" operation feeds the metric queue. Any other operation is a
                    // trace entry, which Send forwards with its own Operation name and raw
                    // StringData.
                    if (id.Operation == "data") //Data is expected as list
                    {
                        try
                        {
                            // metricLock serializes this Enqueue with the Dequeue calls in Execute
                            // running on the worker thread.
                            lock (this.metricLock)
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
                        // traceLock is held by Send for its whole trace drain, so this call waits
                        // while traces are being sent.
                        lock (this.traceLock)
                        {
                            traceContainer.Enqueue(id);
                        }
                    }
                }

                lock (this.metricLock)
                {
                    // When the metric queue is empty, a placeholder with empty StringData is
                    // added. Execute's next cycle then sees Count greater than 0 and runs its
                    // conversion block, including AppFilter.ReInitialize. For example, a
                    // trace-only call leaves the count at 0, so the placeholder makes it 1. This
                    // also happens while enableService is false.
                    if (metricContainer.Count == 0)
                    {
                        AgentIdentifier dataIdentifier = new AgentIdentifier();
                        dataIdentifier.StringData = string.Empty;
                        dataIdentifier.Operation = "data";
                        metricContainer.Enqueue(dataIdentifier);
                    }
                }
            }
            else
            {
                // Reached when InitializeService stopped at the shutdown check.
                responseTable["result"] = false;
                responseTable["response-code"] = ResponseCode.CODE_900;
            }

            serviceResult.ResultData = this.SendResponse(responseTable);
            return serviceResult;
        }

        /// <summary>
        /// Processes request to check if configuration has been modified
        /// for the given agent
        /// </summary>
        /// <param name="agentUniqueId">agent Id</param>
        /// <returns>configuration details for the given agent</returns>
        public ServiceResult CheckConfiguration(string agentUniqueId)
        {
            var responseTable = new Hashtable();
            var serviceResult = new ServiceResult();
            if (agentUniqueId == Guid.Empty.ToString())
            {
                responseTable["result"] = false;
                responseTable["response-code"] = ResponseCode.CODE_900;
                serviceResult.ResultData = JSONFormatter.Instance.ToJSON(responseTable);
                return serviceResult;
            }

            // configManager is null after ShutDown, so from then on configuration checks answer
            // CODE_900.
            if (configManager == null)
            {
                responseTable["result"] = false;
                responseTable["response-code"] = ResponseCode.CODE_900;
                serviceResult.ResultData = JSONFormatter.Instance.ToJSON(responseTable);
                return serviceResult;
            }
            // CODE_MINUS_ONE here matches the not-connected reply of SendAgentId, so callers can
            // treat both the same way.
            if (commService == null || !commService.IsConnectionSucessful)
            {
                responseTable["result"] = false;
                responseTable["response-code"] = ResponseCode.CODE_MINUS_ONE;
                serviceResult.ResultData = JSONFormatter.Instance.ToJSON(responseTable);
                return serviceResult;
            }

            // Configuration is refreshed before the maps are read, so the reply reflects the
            // latest collector settings.
            configManager.RefreshConfiguration();

            responseTable["custom_config_info"] = configManager.GetConfigMap();
            // The agent-specific map comes from the updater configuration, while the general map
            // comes from the manager as a whole.
            responseTable["agent_specific_info"] = configManager.GetCurrentConfig<IUpdaterConfig>().CustomAgentConfigMap; // csm info

            // send response to the agent
            serviceResult.ResultData = this.SendResponse(responseTable);
            // Unlike the early returns, this reply goes through SendResponse, so the collector
            // status is added under result, response-code and data.
            return serviceResult;
        }

        /// <summary>
        /// Executes send data asynchronously.
        /// This is to enable send operation in seperate thread irrespective of the 
        /// agent's sending behavior. 
        /// Required because of Non-Deterministic GC behavior in .Net
        /// </summary>
        public void Execute() 
        {
            try 
            {
                // initialDelay is 15000 ms, so the first cycle starts 15 seconds after Execute
                // begins.
                Thread.Sleep(this.initialDelay);
                // Lives for the whole loop; the Contains check below keeps one entry per distinct
                // ApplicationPath.
                List<string> sentAppPath = new List<string>();
                // IsAlive is not set to true anywhere in this class, so the caller must set it
                // before Execute or the loop never runs. ShutDown sets it false, and the loop ends
                // after its current cycle.
                while (IsAlive)
                {                    
                    // Checked without the lock; items that arrive after this read wait for the
                    // next cycle.
                    if (this.metricContainer.Count > 0)
                    {
                        try
                        {
                            // The filter is reloaded from current configuration on every cycle
                            // that has queued metrics.
                            AppFilter.ReInitialize(configManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames.Values, configManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter);
                            AgentLogger.Instance.Log.DebugFormat("Metric container count: {0}", this.metricContainer.Count.ToString());
                            // One converter is created per cycle and used for every item dequeued
                            // in it.
                            MetricJSONConverter metricConverter = new MetricJSONConverter();
                            // The count is read once before the loop, so items that SendAgentId
                            // enqueues meanwhile stay for the next cycle. The same Queue is also
                            // written from WCF calls, so access goes through metricLock.
                            for (int i = this.metricContainer.Count; i > 0; i--)
                            {
                                AgentIdentifier data;
                                lock (this.metricLock)
                                {
                                    // Only the Dequeue is under the lock. Conversion runs outside
                                    // it, so SendAgentId is not held up while converting.
                                    data = this.metricContainer.Dequeue();
                                }
                                // Null entries are skipped without stopping the loop.
                                if (data != null)
                                {
                                    if (!sentAppPath.Contains(data.ApplicationPath))
                                    {
                                        sentAppPath.Add(data.ApplicationPath);
                                    }
                                    // This method feeds the converted metrics into the metric
                                    // store that FillMetricsFromStore drains in Send. Its return
                                    // value is not used.
                                    metricConverter.ConvertToMetric(data.StringData, configManager.GetCurrentConfig<IAgentConfig>());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The item that threw has already been dequeued. The rest of this
                            // cycle's items stay queued, and Send still runs below.
                            AgentLogger.Instance.Log.ErrorFormat("Exception while iterating metricContainer: {0}", ex.Message);
                            AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
                        }
                    }
 
                    // Send runs on every cycle, even with nothing queued, so an empty heartbeat
                    // payload reaches the collector each interval.
                    Send(null, null);
                    IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
                    if (agentConfig != null)
                    {
                        AgentLogger.Instance.Log.InfoFormat("Sleeping for {0} ms", agentConfig.CollectorInfo.DataCollectionInterval);
                        // DataCollectionInterval is treated as milliseconds and cast to int. A
                        // value of 60000 gives one cycle per minute plus send time. If agentConfig
                        // is null, there is no sleep and the next cycle starts at once.
                        Thread.Sleep((int)agentConfig.CollectorInfo.DataCollectionInterval); //Sleep aftre sending all data
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes the inner try ends the loop and Execute returns;
                // nothing in this class starts it again.
                AgentLogger.Instance.Log.ErrorFormat("Exception in execute: {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Sends data to the server
        /// </summary>
        /// <param name="agentCommunicator">agent that is currently communicating</param>
        /// <param name="addnInfo">additional info associated with the communicator</param>
        public void Send(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            try
            {
                Boolean isConnectionSucessful = false;
                // The list holds at most one payload. It is empty when enableService is false or
                // the metric manager cannot communicate.
                List<object> metricsList = this.FillMetricsFromStore();
                if (metricsList == null)
                {
                    AgentLogger.Instance.Log.CriticalError("Metriclist is null.");
                    return;
                }

                // With no metrics and no traces, a heartbeat goes out: an AgentIdentifier whose
                // StringData is the JSON of an empty list, sent as "data". emptySendCount counts
                // consecutive heartbeats, so three quiet cycles give 3, and any cycle with data
                // resets it to 0.
                if (metricsList.Count == 0 && this.traceContainer.Count == 0)
                {
                    AgentIdentifier id = new AgentIdentifier();
                    id.StringData = JSONFormatter.Instance.ToJSON(new List<object>());
                    id.Operation = "data";
                    metricsList.Add(id);
                    this.emptySendCount++;
                }
                else
                {
                    this.emptySendCount = 0;
                }

                try
                {
                    if (metricsList.Count > 0)
                    {
                        if (metricsList.Count > 1)
                        {
                            // Only the first element is sent; a larger list is logged as critical.
                            AgentLogger.Instance.Log.CriticalErrorFormat("metric list cannot be more than 1. Count: {0}", metricsList.Count.ToString());
                        }

                        if (metricsList[0] != null)
                        {
                            // Metrics go out under the "data" operation with a null third
                            // argument. Traces below pass enableService in that position instead.
                            ICommunicationStatus communicationStatus = commService.CommProtocol.Send("data", metricsList[0], null);

                            // A null status gives false here. The trace loop below starts from
                            // this value, but each trace send replaces it.
                            isConnectionSucessful = HandleSendResponse(communicationStatus);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed metric send is logged, and trace sending still proceeds.
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception while sending DATA in single-instance. Msg: {0}", ex.Message);
                }

                if (traceContainer == null)
                {
                    AgentLogger.Instance.Log.CriticalError("traceContainer is null.");
                    return;
                }

                // The whole trace drain runs under traceLock, so traces enqueued by SendAgentId
                // during sending wait for the next Send.
                lock (this.traceLock)
                {
                // The count is read once, so at most the entries present at this point are sent.
                for (int i = traceContainer.Count; i > 0; i--)
                {
                    if (traceContainer == null)
                    {
                        continue;
                    }

                    AgentIdentifier id = traceContainer.Dequeue();
                    if (id != null)
                    {
                        ICommunicationStatus communicationStatus = commService.CommProtocol.Send(id.Operation, id.StringData, this.enableService);
                        isConnectionSucessful = HandleSendResponse(communicationStatus);

                        // The loop stops at the first trace whose status is null. Entries after it
                        // stay queued for the next Send. For example, with three traces and a null
                        // status on the second, the third remains.
                        if (isConnectionSucessful)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Null entries are logged and skipped; the loop moves on to the next
                        // entry.
                        AgentLogger.Instance.Log.WarnFormat("AgentIdentifier is null", new object[] { });
                    }
                }

                // Runs only when the last send succeeded, in which case the snapshot has been
                // fully drained. If there were no traces, the flag still reflects the metric send.
                if (isConnectionSucessful)
                {
                    traceContainer.Clear();
                    AgentLogger.Instance.Log.Debug("Clearing trace agent data");
                }
                }

                // re-schedule update based on configuration sent from server 
                ThreadPool.QueueUserWorkItem(new WaitCallback(InvokeReScheduleUpdate), configManager.GetCurrentConfig<IUpdaterConfig>());
            }
            catch(Exception ex)
            {
                // Failures anywhere in Send are logged and swallowed, so the Execute loop keeps
                // running.
                AgentLogger.Instance.Log.ErrorFormat("Error while sending from service, err msg {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("Error while sending from service, Stack trace {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns nothing and leaves the store untouched while enableService is false. Otherwise
        /// it takes the metric manager from MetricsController.ChangeMetricManager, adds its
        /// Communicate result if CanCommunicate is true, and then clears that manager whether or
        /// not anything was taken.
        /// </summary>
        private List<object> FillMetricsFromStore()
        {
            List<object> metricsList = new List<object>();
            if (this.enableService)
            {
                IMetricManager metricManager = MetricsController.ChangeMetricManager();
                if (metricManager.CanCommunicate)
                {
                    AgentLogger.Instance.Log.Debug("Adding metrics from store...");
                    metricsList.Add(metricManager.Communicate());
                }

                // Clearing happens even when nothing was communicated, so metrics the manager held
                // while CanCommunicate was false are discarded.
                metricManager.Clear();
            }

            return metricsList;
        }

        /// <summary>
        /// Handles the send response
        /// </summary>
        /// <param name="communicationStatus">Communication response</param>
        /// <returns>true if send response is normal</returns>
        private bool HandleSendResponse(ICommunicationStatus communicationStatus)
        {
            // A null status is the only case that returns false, and Send uses it to stop draining
            // traces.
            if (communicationStatus == null)
            {
                return false;
            }

            switch (communicationStatus.Status.CodeType)
            {
                case ResponseCodeType.LicenseExpired:
                case ResponseCodeType.LicenseInstancesExceeded:
                case ResponseCodeType.InsufficientCredits:
                case ResponseCodeType.AgentShutdown:
                case ResponseCodeType.AgentDelete:
                // Shutdown codes mark both configuration kinds unsendable, record the status on
                // the communication service and call ShutDown. ShutDown stops the Execute loop and
                // writes the marker that InitializeService checks.
                case ResponseCodeType.Exception:
                    // set instance as not connected
                    configManager.SetCanSendConfig<IAgentConfig>(false);
                    configManager.SetCanSendConfig<IUpdaterConfig>(false);
                    commService.UpdateStatus(communicationStatus);
                    this.ShutDown(communicationStatus.Status);
                    break;
                // UnManageAgent pauses data without stopping the loop. With enableService false,
                // SendAgentId and FillMetricsFromStore drop data, but heartbeats still go out, so
                // a later normal status can resume sending.
                case ResponseCodeType.UnManageAgent:
                    // set instance as not connected
                    configManager.SetCanSendConfig<IAgentConfig>(false);
                    configManager.SetCanSendConfig<IUpdaterConfig>(false);
                    commService.UpdateStatus(communicationStatus);
                    this.enableService = false;
                    break;
                case ResponseCodeType.ManageAgent:
                case ResponseCodeType.LicenseOk:
                case ResponseCodeType.ConfigUpdated:
                case ResponseCodeType.Normal:
                    // set instance as connected
                    configManager.SetCanSendConfig<IAgentConfig>(true);
                    configManager.SetCanSendConfig<IUpdaterConfig>(true);
                    commService.UpdateStatus(communicationStatus);
                    // Success codes turn sending back on, undoing an earlier UnManageAgent.
                    this.enableService = true;
                    break;
                // Empty changes no state.
                case ResponseCodeType.Empty:
                    break;
                default:
                    break;
            }

            AgentLogger.Instance.Log.DebugFormat("Communication status after Send.. {0}, Enable service {1}", communicationStatus.Status.CodeType.ToString(), configManager.GetCanSendConfig<IAgentConfig>());
            // Any non-null status returns true, whichever branch ran, including the shutdown
            // codes.
            return true;
        }

        /// <summary>
        /// Shuts down the service and the thread running in service
        /// </summary>
        /// <param name="status">status that caused the shutdown</param>
        public void ShutDown(IResponseCode status)
        {
            // Clearing IsAlive ends the Execute loop after its current step. Clearing
            // enableService makes SendAgentId drop incoming payloads.
            this.IsAlive = false;
            this.enableService = false;
            // Both queues are cleared here, so StartAgentService must have created them first.
            this.metricContainer.Clear();
            this.traceContainer.Clear();
            this.commService.Stop(null);

            string instancePath = AgentUtility.GetInfoFilePath(string.Empty);
            // Writes the marker that InitializeService checks, so the next load of the service
            // returns early without communicating.
            AgentUtility.ShutdownInstance(instancePath);

            // configManager is set to null, so CheckConfiguration replies CODE_900 from then on.
            if (configManager != null)
            {
                configManager.StopListening();
                configManager = null;
            }

            AgentLogger.Instance.Log.CriticalError("Agent service is shutting down. No more communication will take place. Instance may have been deleted/license expired/exception received from collector");
            //Send shutdown log for single agent instance
            AgentLogger.Instance.Log.Shutdown();

            // Entries are appended to shutdown.log in the common application data folder, so
            // earlier shutdowns are kept. A failed write is ignored so that ShutDown still
            // completes.
            try
            {
                string shutdownFilePath = Path.Combine(AgentUtility.GetCommonApplicationDataPath(), "shutdown.log");
                if (status != null)
                {
                    // {0:G} formats the current local time in general date-time form, followed by
                    // the instance id, code, code type and message of the status.
                    File.AppendAllText(shutdownFilePath, string.Format("{0:G} {1} (single instance) Agent shutdown - Code :{2} ; Type: {3} \r\nMessage {4}\r\n ", DateTime.Now, status.InstanceId, status.Code, status.CodeType, status.Message));
                }
                else
                {
                    // Called with a null status, the entry records only the time.
                    File.AppendAllText(shutdownFilePath, string.Format("{0:G} Single instance Agent shutdown status : null", DateTime.Now));
                }
            }
            catch(Exception)
            {
            } 
        }

        /// <summary>
        /// Uninstall agent
        /// </summary>
        public void UninstallAgent()
        {
        }

        /// <summary>
        /// Called when update is available
        /// </summary>
        private void ResponseManager_UpdateAvailable(object sender, UpdateEventArgs e)
        {
            // updaterService is null when InitializeService stopped at the shutdown check.
            if (updaterService == null)
            {
                return;
            }

            AgentLogger.Instance.Log.Info("UpdateAvailable for single instance");
            try
            {
                // The stored update status is reset before the new update data is applied.
                updateInfo.SetStatus(0);
                // The event data is applied to configuration first, so the IUpdaterConfig read
                // next reflects it.
                configManager.UpdateConfiguration(e.Data);

                IUpdaterConfig config = configManager.GetCurrentConfig<IUpdaterConfig>();
                // If scheduling is allowed, the version under the "agent_update_available" key is
                // set before scheduling. Otherwise only the status is reported.
                if (updaterService.CanScheduleUpdate(e.Data, config))
                {
                    // set new version for download
                    updaterService.SetUpdateVersion(Convert.ToString(e.Data["agent_update_available"]));
                    ScheduleUpdate();
                }
                else
                {
                    // update status
                    UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the response manager raising this event
                // is unaffected.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing configuration : {0}", ex);
            }
        }

        /// <summary>
        /// Called when the instance has received information that update has been cancelled
        /// </summary>
        private void ResponseManager_UpdateCancelled(object sender, EventArgs e)
        {
            if (updaterService == null)
            {
                return;
            }

            AgentLogger.Instance.Log.Info("UpdateCancelled for single instance");
            // The updater is reset and the resulting status is reported to the collector.
            updaterService.Reset();
            UpdateStatus();
        }

        /// <summary>
        /// Called when the instance is connected to the server
        /// </summary>
        private void commService_Connected(object sender, EventArgs e)
        {
            // On connection, status is reset and reported only when an update is already
            // scheduled.
            if (updateInfo != null && updaterService != null && updaterService.IsUpdateScheduled())
            {
                updateInfo.SetStatus(0);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Schedules update
        /// </summary>
        /// <param name="agentInfo">agent that schedules update</param>
        public void ScheduleUpdate(IAgentInstanceInfo agentInfo)
        {
            // agentInfo is null when GetInstanceInfo finds no HTTP protocol; a warning is logged
            // and nothing is scheduled.
            if (agentInfo == null)
            {
                AgentLogger.Instance.Log.Warn("Agent info not available");
                return;
            }

            if (updaterService != null)
            {
                AgentLogger.Instance.Log.Warn("Checking for update");
                // The configuration manager is passed so the updater can read current update
                // settings.
                updaterService.ScheduleUpdate(agentInfo, configManager);
            }
        }

        /// <summary>
        /// Schdeules update
        /// </summary>
        private void ScheduleUpdate()
        {
            // Instance information comes from the HTTP protocol of the communication service.
            ScheduleUpdate(GetInstanceInfo());
        }

        /// <summary>
        /// Called to recheck for update based on configuration received
        /// </summary>
        private void InvokeReScheduleUpdate(Object configObject)
        {
            // wait for update to complete, if in progress and then re-schedule
            Thread.Sleep(1000);
            // Runs on a thread-pool thread queued after every Send and waits one second first. The
            // as cast turns any argument that is not an IUpdaterConfig into null, and
            // ReScheduleUpdate then returns.
            ReScheduleUpdate(configObject as IUpdaterConfig);
        }

        /// <summary>
        /// Re-schedules update based on configuration received
        /// </summary>
        private void ReScheduleUpdate(IUpdaterConfig config)
        {
            if (config == null || updaterService == null)
            {
                return;
            }
            AgentLogger.Instance.Log.DebugFormat("Rescheduling update : {0}", config.PrintConfig());
            // When the schedule may change, the old one is removed before a new one is made.
            if (updaterService.CanChangeSchedule(config))
            {
                DeleteSchedule(config);
                ScheduleUpdate();
            }
            // Status is reported after every reschedule check, whether or not the schedule
            // changed.
            UpdateStatus();
        }

        /// <summary>
        /// Deletes updates if schedule has been changed by the server as part of the configuration, 
        /// prior to re-scheduling
        /// </summary>
        /// <param name="config">configuration</param>
        private void DeleteSchedule(IUpdaterConfig config)
        {
            if (config == null || updaterService == null)
            {
                return;
            }

            if (updaterService.CanDeleteSchedule(config))
            {
                AgentLogger.Instance.Log.Info("Deleting old schedules");

                // With auto-update enabled, only the existing schedule is deleted. With it
                // disabled, the updater is reset.
                if (config.EnableAutoUpdate)
                {
                    updaterService.DeleteSchedule();
                }
                else
                {
                    updaterService.Reset();
                }
            }
        }

        /// <summary>
        /// Updates status after checking for update
        /// </summary>
        private void UpdateStatus()
        {
            // Reports nothing when no instance information is available.
            UpdateStatus(GetInstanceInfo());
        }

        /// <summary>
        /// Updates status to the server after check for update
        /// </summary>
        /// <param name="agentInfo">Agent that checks for update</param>
        private void UpdateStatus(IAgentInstanceInfo agentInfo)
        {
            if (agentInfo == null || updaterService == null)
            {
                return;
            }
 
            // Sends the current updateInfo together with the instance information through the
            // updater.
            updaterService.UpdateStatus(agentInfo, updateInfo);
        }

        /// <summary>
        /// Gets agent information
        /// </summary>
        /// <returns>Agent information</returns>
        private IAgentInstanceInfo GetInstanceInfo()
        {
            if (commService == null || commService.CommProtocol == null)
            {
                return null;
            }

            // Only an HTTP protocol exposes AgentInstanceInfo. Any other protocol yields null, so
            // ScheduleUpdate and UpdateStatus do nothing.
            var httpAdaptor = commService.CommProtocol as IHttpCommunicationProtocol;

            if (httpAdaptor == null)
            {
                return null;
            }

            return httpAdaptor.AgentInstanceInfo;
        }
    }                                                                   
}
