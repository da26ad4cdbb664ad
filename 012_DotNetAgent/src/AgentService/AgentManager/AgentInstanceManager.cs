/*
 * Runs one monitored application instance from setup to shutdown. Initialize builds a per-instance
 * config folder, creates a communication service that connects on a thread-pool thread, and wires
 * that service's connection, shutdown, config and update events back into this class. Payloads
 * handed to UpdateAgentIdentifier pass through a ProcessingQueue whose DoWork handler moves them
 * into dataQueue under dataQueueLock; Execute drains dataQueue, sends each item and routes every
 * reply through HandleResponse. Some reply codes stop config sending or call ShutDown, which stops
 * the queues, config listening and communication in that order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Updater.Services;
using System.Collections;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using DotNetAgent.Communication;
using DotNetAgent.AgentService.ThreadProfiling;
using DotNetAgent.BasicTypes.ThreadProfiling;
using System.Threading;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.Config;
using DotNetAgent.Config.Rules;
using Dalvavio.Threading;
using DotNetAgent.BasicTypes;
using WebServerManager;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.AgentService.AgentManager
{
    /// <summary>
    /// Execute is the periodic job entry and ShutdownManager the external shutdown entry; the
    /// public Update methods are how callers hand in data. Most methods treat a null dataQueue or
    /// dataUpdateQueue as not initialized or already shut down, and return without doing any work.
    /// </summary>
    public class AgentInstanceManager : IAgentInstanceManager, IJobExecuter, IShutdownHandler
    {
        /// <summary>
        /// The instanceId passed here is replaced by Initialize, which reads it from the instance's
        /// info file. With autoInitialize false the caller must call Initialize itself, because
        /// Execute and UpdateAgentIdentifier return early while dataUpdateQueue is still null.
        /// </summary>
        public AgentInstanceManager(string instanceId, string agentName, IReadOnlyStringDictionary monitoredAppNames, ApplicationType applicationType, bool autoInitialize)
        {
            InstanceId = instanceId;
            AgentName = agentName; 
            ApplicationType = applicationType;
            this.monitoredAppNames = monitoredAppNames;
            if (autoInitialize)
            {
                Initialize();
            }
        }
        public string AgentName { get; private set; }
        /// <summary>
        /// Joins the display name with the integer value of ApplicationType; for example AgentName
        /// "Shop" with an enum value of 2 gives "Shop#2". This raw name keys the per-instance
        /// config folder, the info file and the processing queue name, so the same name under two
        /// application types gets separate folders.
        /// </summary>
        public string AgentRawName { get { return string.Format("{0}#{1}", AgentName, Convert.ToInt32(ApplicationType)); } }
        public string InstanceId { get; private set; }
        public BasicTypes.ThreadProfiling.IThreadProfileConfigData ThreadProfileConfig { get; private set; }
        public bool IsInitialized { get { return isInitialized; } }
        public IConfigurationManager ConfigManager { get { return configurationManager; } }
        public IAgentInstanceCommunicationService CommunicationService { get; private set; }
        public ApplicationType ApplicationType { get; private set; }
        public string DotNetVersion { get; private set; }
        public string RealUserMonitorSnippet { get; private set; }
        public bool IsNewWebRUMSnippetReceived { get; set; }

        public void SetDotNetVersion(string dotNetVersion)
        {
            DotNetVersion = dotNetVersion;
        }

        /// <summary>
        /// Returns false when the queues or the service are missing, or when the last status
        /// carries one of the four listed codes. An exception while reading the status is logged
        /// and leaves the result true, so a false result always comes with a non-null
        /// CommunicationStatus, which Execute relies on. Every read writes an info log line.
        /// </summary>
        public bool CanExecute
        {
            get
            {
                bool result = true;
                try
                {
                    if (dataQueue == null || dataUpdateQueue == null || CommunicationService == null)
                    {
                        return false;
                    }
                    if (CommunicationService.CommunicationStatus != null)
                    {
                        var statusCode = CommunicationService.CommunicationStatus.Status.CodeType;
                        if (statusCode == ResponseCodeType.LicenseExpired || statusCode == ResponseCodeType.InsufficientCredits
                                || statusCode == ResponseCodeType.AgentDelete || statusCode == ResponseCodeType.AgentInvalid)
                        {
                            result = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception in can execute: {0}, {1}", new object[] { ex.Message, ex.StackTrace.ToString() });
                }
                AgentLogger.Instance.Log.Info("CanExecute : " + result.ToString());
                return result;
            }
        }

        /// <summary>
        /// Raised only through CheckUpdate, and only when the protocol is HTTP-based.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateAvailable;

        public event EventHandler<EventArgs> ConfigRefreshed;

        /// <summary>
        /// Forwarded unchanged from the response manager, with this manager as sender.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateCancelled;

        /// <summary>
        /// Raised after a connection reply whose result is true and whose data is a table.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        public IUpdateInfo UpdateInfo { get; private set; }

        /// <summary>
        /// Order matters: the config manager must exist first, because the log-level rule and the
        /// communication protocol both read it. isInitialized is set only after the service exists
        /// and Connect has been queued, so a call that stops at the shutdown check leaves it false
        /// and a later call repeats the setup.
        /// </summary>
        public void Initialize()
        {
            if (isInitialized)
            {
                return;
            }
            string configDirPath = AgentUtility.GetDotNetAgentAppPath(AgentRawName);
            if (!Directory.Exists(configDirPath))
            {
                Directory.CreateDirectory(configDirPath);
            }
            InitializeConfigManager(configDirPath);
            // The rule is built from the config loaded at startup; UpdateAgentIdentifier sets its
            // IsDataReceived flag and Execute runs it after each send cycle.
            loglevelUpdateRule = new LogLevelUpdateRule(configurationManager.GetCurrentConfig<IAgentConfig>(), true);

            AgentLogger.Instance.Log.InfoFormat("Initializing agent instance for {0}, {1}", new object[] { AgentName, AgentRawName });

            string infoFilePath = AgentUtility.GetInfoFilePath(AgentRawName);
            // An instance recorded as shut down stops here with dataUpdateQueue and
            // CommunicationService still null, so CanExecute returns false and Execute and
            // UpdateAgentIdentifier send nothing.
            if (AgentUtility.IsInstanceShutdown(infoFilePath))
            {
                AgentLogger.Instance.Log.CriticalError("This instance was already deleted. To create a new instance agent must be reinstalled.");
                return;
            }

            // UpdateAgentIdentifier drops any payload whose InstanceId differs from this value.
            InstanceId = AgentUtility.GetInstanceId(infoFilePath);

            // Each item queued here is delivered to dataUpdateQueue_DoWork, which moves it into
            // dataQueue for Execute to send.
            dataUpdateQueue = new ProcessingQueue<AgentIdentifier>(AgentLogger.Instance.Log, "AgentInstanceManager." + AgentRawName);
            dataUpdateQueue.DoWork += dataUpdateQueue_DoWork;

            CommunicationService = new AgentInstanceCommunicationService(new Communication.AgentInstanceCommunicationProtocol(configurationManager, AgentRawName, true, ApplicationType, AgentName));

            // Removing each handler before adding it keeps it from being attached twice to the
            // same event.
            CommunicationService.AgentInstanceConnected -= CommunicationService_AgentInstanceConnected;
            CommunicationService.AgentInstanceConnected += CommunicationService_AgentInstanceConnected;

            CommunicationService.AgentInstanceShutDown -= CommunicationService_AgentInstanceShutDown;
            CommunicationService.AgentInstanceShutDown += CommunicationService_AgentInstanceShutDown;

            CommunicationService.RefreshConfigurationNeeded -= CommunicationService_RefreshConfigurationNeeded;
            CommunicationService.RefreshConfigurationNeeded += CommunicationService_RefreshConfigurationNeeded;

            (CommunicationService.CommProtocol as IAgentInstanceCommunicationProtocol).AgentInstanceInfo.IsInstanceManaged = AgentUtility.IsInstanceManaged(infoFilePath);

            // Update and config notices parsed from server replies reach this class through these
            // three handlers.
            CommunicationService.CommProtocol.ResponseManager.UpdateAvailable += ResponseManager_UpdateAvailable;

            CommunicationService.CommProtocol.ResponseManager.UpdateCancelled += ResponseManager_UpdateCancelled;

            CommunicationService.CommProtocol.ResponseManager.ConfigUpdated += ResponseManager_ConfigUpdated;

            // Connect runs on a thread-pool thread with this manager as its state argument, so
            // Initialize returns without waiting for the server; the connected event later stores
            // the server-assigned instance id.
            ThreadPool.QueueUserWorkItem(CommunicationService.Connect, this);

            AgentLogger.Instance.Log.InfoFormat("Agent Instance Manager initialzed for {0}, {1}", new object[] { AgentName, AgentRawName });
            isInitialized = true;

            // Config sending starts enabled; HandleResponse turns it off for stop, delete and
            // unmanage codes and on again for ManageAgent or LicenseOk.
            configurationManager.SetCanSendConfig(true);

            UpdateInfo = new UpdateInfo(AgentUtility.GetUpdateInfoPath());

            // Both managers share the communication service: Execute runs the thread profiling
            // manager each cycle, and the RUM manager supplies the app keys sent by
            // SendAgentConfigUpdateData.
            threadProfilingManager = new AgentService.ThreadProfiling.ThreadProfilingManager(CommunicationService);
            rumDataManager = new AgentService.RealUserMonitoring.RUMDataManager(CommunicationService);
        }

        /// <summary>
        /// Applies the server's config table before the logger is called, so the previous and
        /// current configs it compares reflect this update.
        /// </summary>
        private void ResponseManager_ConfigUpdated(object sender, ConfigUpdateEventArgs e)
        {
            AgentLogger.Instance.Log.InfoFormat("ResponseManager_ConfigUpdated..");
            configurationManager.UpdateConfigFromServer(e.CustomConfigTable);
            ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(configurationManager.GetPrevConfig<IAgentConfig>(), configurationManager.GetCurrentConfig<IAgentConfig>());
            string logLevel = configurationManager.GetCurrentConfig<IAgentConfig>().LogLevel;
            AgentLogger.Instance.Log.Debug("Current Log Level : " + logLevel);
        }

        /// <summary>
        /// Keeps per-instance copies of four config files in configDirPath. A missing file is
        /// copied from the global agent folder; a file that already exists is not replaced by the
        /// global one, so local edits survive restarts. ConfigurationManager is created last so
        /// that it loads the files after the copies and the name update.
        /// </summary>
        private void InitializeConfigManager(string configDirPath)
        {

            string configFilePath = configDirPath + "\\calterio.conf";
            string transMergeConfigFilePath = configDirPath + "\\transaction_merge_patterns.conf";
            string transDropConfigFilePath = configDirPath + "\\transaction_drop_patterns.conf";
            string backgroundConfigFilePath = configDirPath + "\\background_transaction.conf";
            string globalConfigDirPath = AgentUtility.GetDotNetAgentPath();
            if (!File.Exists(configFilePath))
            {
                string globalConfigFilePath = Path.Combine(globalConfigDirPath, "calterio.conf");
                if (File.Exists(globalConfigFilePath))
                {
                    File.Copy(globalConfigFilePath, configFilePath, true);
                    // The port is written only when the main file has just been copied: 80 by
                    // default, or, for the DOTNET application type, the integer value of that enum
                    // member.
                    int defaultIISPort = 80;
                    if(ApplicationType == ApplicationType.DOTNET)
                    {
                        defaultIISPort = Convert.ToInt32(ApplicationType.DOTNET);
                    }
                    UpdateApplicationPort(configFilePath, defaultIISPort);
                }
            }
            if (!File.Exists(transMergeConfigFilePath))
            {
                string globalTransMergeConfigFilePath = Path.Combine(globalConfigDirPath, "transaction_merge_patterns.conf");
                if (File.Exists(globalTransMergeConfigFilePath))
                {
                    File.Copy(globalTransMergeConfigFilePath, transMergeConfigFilePath, true);
                }
            }
            if (!File.Exists(transDropConfigFilePath))
            {
                string globalTransDropConfigFilePath = Path.Combine(globalConfigDirPath, "transaction_drop_patterns.conf");
                if (File.Exists(globalTransDropConfigFilePath))
                {
                    File.Copy(globalTransDropConfigFilePath, transDropConfigFilePath, true);
                }
            }
            if (!File.Exists(backgroundConfigFilePath))
            {
                string globalbackgroundConfigFilePath = Path.Combine(globalConfigDirPath, "background_transaction.conf");
                if (File.Exists(globalbackgroundConfigFilePath))
                {
                    File.Copy(globalbackgroundConfigFilePath, backgroundConfigFilePath, true);
                }
            }
            // Unlike the port, the name is written on every initialization while AgentName is
            // non-empty, so the file keeps the name this instance was created with.
            if (!string.IsNullOrEmpty(AgentName))
            {
                UpdateApplicationName(configFilePath, AgentName);
            }
            configurationManager = new ConfigurationManager(configDirPath);
        }

        private void UpdateApplicationName(string configFilePath, string applicationName)
        {
            UpdateConfFile(configFilePath, "application.name", applicationName);
        }

        private void UpdateApplicationPort(string configFilePath, int port)
        {
            UpdateConfFile(configFilePath, "agent.server.port", port.ToString());
        }

        /// <summary>
        /// Reads every property, sets the one key (adding it if absent) and writes the full set
        /// back to the same file; other keys keep the values they were read with.
        /// </summary>
        private void UpdateConfFile(string configFilePath, string key, string value)
        {
            var fileReader = PropertyFileReader.ReadFromFile(configFilePath);
            fileReader.Properties[key] = value;
            PropertyFileWriter writer = new PropertyFileWriter(fileReader.Properties, configFilePath);
            writer.ReplaceProperties(configFilePath);
            AgentLogger.Instance.Log.InfoFormat("{0}: {1}", new object[] { key, value });
        }

        /// <summary>
        /// Payloads are dropped without queuing when the manager is not initialized or is shut
        /// down, when the connection has not succeeded, or when the payload's InstanceId differs
        /// from this manager's. Accepted payloads go into the processing queue rather than straight
        /// into dataQueue, and Execute sends them on its next cycle.
        /// </summary>
        public void UpdateAgentIdentifier(AgentIdentifier agentId)
        {
            if (dataQueue == null || dataUpdateQueue == null)
            {
                return;
            }
            if(!CommunicationService.IsConnectionSucessful)
            {
                return;
            }
            if (agentId.InstanceId != this.InstanceId)
            {
                AgentLogger.Instance.Log.ErrorFormat("Agent Id different from the one which was initialized. Data will not be sent to server. AgentName in manager: {0}, AgentId from parameter: {1}, AgentId from Manager: {2}, InstanceId from Manager: {3}", new object[] { AgentRawName, agentId, AgentName, InstanceId});
                return;
            }
            // The raw payload is written to the log only while ProtectedDebugMode is on in the
            // current config.
            if (configurationManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
            {
                AgentLogger.Instance.Log.DebugFormat("stringData in service: {0}", new object[] { agentId.StringData });
            }
            dataUpdateQueue.QueueForWork(agentId);
            // Tells the log-level rule that data has arrived; Execute runs the rule after each
            // send cycle.
            loglevelUpdateRule.Context["IsDataReceived"] = true;
        }

        /// <summary>
        /// Thread profiling payloads skip the queues, the connection check and the instance id
        /// check, and go straight to the thread profiling manager. Any exception, including one
        /// raised before Initialize has created the manager, is logged and swallowed.
        /// </summary>
        public void UpdateThreadProfilingData(AgentIdentifier id)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Updating thread profiling data for {0}", new object[] { id.Name });
                if ((AgentLogger.Instance.Log.IsDebugEnabled) && (ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode))
                {
                    AgentLogger.Instance.Log.DebugFormat("Thread profiling data sent by :{0}, {1}", new Object[] { id.Name, id.StringData });
                }
                threadProfilingManager.StoreMethods(id.StringData);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing sendagentid.. {0}, {1}", new object[] { ex.Message, ex.StackTrace.ToString() });
            }
        }

        /// <summary>
        /// Same path as thread profiling: the payload goes straight to the RUM manager without
        /// queuing or id checks, and failures are only logged.
        /// </summary>
        public void UpdateRUMData(AgentIdentifier id)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Updating RUM Data for {0}", new object[] { id.Name });
                if ((AgentLogger.Instance.Log.IsDebugEnabled) && (ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode))
                {
                    AgentLogger.Instance.Log.DebugFormat("RUM data sent by :{0}, {1}", new Object[] { id.Name, id.StringData });
                }
                rumDataManager.StoreRUMData(id.StringData);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing sendagentid.. {0}, {1}", new object[] { ex.Message, ex.StackTrace.ToString() });
            }
        }

        /// <summary>
        /// Turns an exception report into two payloads for the normal send path. The JSON input is
        /// read as [endTime, reqTime, details], where details holds thread_id, str (the message),
        /// err_clz (the error class) and err_st (a list of frames, each starting with class and
        /// method). A data payload and a trace payload are built and queued through
        /// UpdateAgentIdentifier, so its connection and id checks apply to both. Nothing is queued
        /// when details or the frame list is missing or empty.
        /// </summary>
        public void UpdateExceptionData(AgentIdentifier agentId)
        {
            try
            {
                // The cast expects the JSON root to be an array; any other shape throws, and the
                // outer catch logs it.
                ArrayList data = (ArrayList)JSONAdaptor.JSONFormatter.Instance.ToObject(agentId.StringData);
                if (data != null)
                {
                    // The Unix epoch, used to read endTime as milliseconds since it.
                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);

                    object endTime = data[0];
                    object reqTime = data[1];

                    DateTime traceTime = (dt).AddMilliseconds(Convert.ToDouble(endTime));

                    Hashtable transactionData = data[2] as Hashtable;

                    if (transactionData != null)
                    {
                        object threadId = transactionData["thread_id"];
                        object errorMessage = transactionData["str"];
                        object errorCode = transactionData["err_clz"];
                        ArrayList errorStackTrace = transactionData["err_st"] as ArrayList;

                        if (errorStackTrace != null && errorStackTrace.Count > 0)
                        {
                            // Only the first two frames are used: frame 0 becomes the innermost
                            // call and frame 1 its caller. Each name is the class and the method
                            // joined by a dot.
                            ArrayList errorStackTraceElement1 = errorStackTrace[0] as ArrayList;
                            ArrayList errorStackTraceElement2 = errorStackTrace[1] as ArrayList;

                            string methodName1 = string.Format("{0}.{1}", errorStackTraceElement1[0].ToString(), errorStackTraceElement1[1].ToString());
                            string methodName2 = string.Format("{0}.{1}", errorStackTraceElement2[0].ToString(), errorStackTraceElement2[1].ToString());


                            #region Trace

                            // The trace header fixes the HTTP method, response time, trace reason
                            // and the 500 code instead of reading them from the report.
                            Dictionary<string, object> threadTraceData = new Dictionary<string, object>();
                            threadTraceData["err_st"] = errorStackTrace;
                            threadTraceData["s_time"] = endTime;
                            threadTraceData["http_method_name"] = "GET";
                            threadTraceData["thread_id"] = threadId;
                            threadTraceData["r_time"] = 2;
                            threadTraceData["trace_reason"] = 16;
                            threadTraceData["httpcode"] = 500;

                            List<object> logInfoData = new List<object>();
                            Dictionary<string, object> logInfo = new Dictionary<string, object>();
                            // Subtracting the epoch again turns traceTime back into whole
                            // milliseconds, so an endTime of 5000 gives a log time of 5000.
                            logInfo["time"] = (long)((traceTime - dt).TotalMilliseconds);
                            logInfo["level"] = "fatal";
                            logInfo["err_clz"] = errorCode;
                            logInfo["st"] = errorStackTrace;
                            logInfo["str"] = errorMessage;

                            logInfoData.Add(logInfo);

                            threadTraceData["loginfo"] = logInfoData;
                            // Built from the top frame with "()" removed and lowercased; for
                            // example the frame ["Shop.Cart", "Checkout()"] gives
                            // "transaction/http/shop.cart.checkout". The metric payload uses the
                            // same namespace, so the trace and its metrics fall under one
                            // transaction.
                            threadTraceData["t_name"] = string.Format("transaction/http/{0}", methodName1.Replace("()", "").ToLower());

                            // Each call node is [time, label, kind, two fixed numbers, null,
                            // children]; trace1 is the leaf for frame 0 and becomes the only child
                            // of trace2.
                            List<object> trace1 = new List<object>();
                            trace1.Add(endTime);
                            trace1.Add(string.Format("{0} Error: {1}", methodName1, errorCode));
                            trace1.Add("POCO");
                            trace1.Add(2);
                            trace1.Add(2);
                            trace1.Add(null);
                            trace1.Add(new List<object>());

                            List<object> trace2 = new List<object>();
                            trace2.Add(endTime);
                            trace2.Add(string.Format("{0} Error: {1}", methodName2, errorCode));
                            trace2.Add("POCO");
                            trace2.Add(2);
                            trace2.Add(2);
                            trace2.Add(null);
                            trace2.Add(new List<object>() { trace1 });

                            // The root node summarises the tree and holds trace2, giving the chain
                            // root, frame 1, frame 0.
                            List<object> callTree = new List<object>();
                            callTree.Add(endTime);
                            callTree.Add("Total Calls: 2 Method call(s) + 1 Other exception(s)");
                            callTree.Add(string.Empty);
                            callTree.Add(2);
                            callTree.Add(0);
                            callTree.Add(null);
                            callTree.Add(new List<object>() { trace2 });

                            List<object> threadTrace = new List<object>();
                            threadTrace.Add(threadTraceData);
                            threadTrace.Add(callTree);

                            // Wrapped so the final JSON is [endTime, reqTime, [[[header,
                            // callTree]]]].
                            List<object> threadTraceDataArray = new List<object>();
                            threadTraceDataArray.Add(threadTrace);

                            List<object> threadProfilingList = new List<object>();
                            threadProfilingList.Add(threadTraceDataArray);

                            List<object> threadProfiling = new List<object>();
                            threadProfiling.Add(endTime);
                            threadProfiling.Add(reqTime);
                            threadProfiling.Add(threadProfilingList);

                            // The incoming identifier becomes the trace payload: its Operation and
                            // StringData are set before it is cloned, and the clone's StringData
                            // is then replaced with the metric data.
                            agentId.Operation = "trace";
                            agentId.StringData = JSONAdaptor.JSONFormatter.Instance.ToJSON(threadProfiling);

                            #endregion

                            #region Data

                            AgentIdentifier dataAgentId = agentId.Clone() as AgentIdentifier;
                            dataAgentId.Operation = "data";

                            List<object> consolidated = new List<object>();

                            // A nine-slot array in which only the last slot is 1.
                            List<object> consolidatedApdex = new List<object>();
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(0);
                            consolidatedApdex.Add(1);

                            Dictionary<string, object> errorHttpCode = new Dictionary<string, object>();
                            errorHttpCode.Add("500", 1);

                            // Counts one fatal log entry and one entry keyed by the error class
                            // name.
                            Dictionary<string, object> logMetric = new Dictionary<string, object>();
                            logMetric.Add("fatal".ToLower(), 1);
                            logMetric.Add(errorCode.ToString(), 1);

                            Dictionary<string, object> other = new Dictionary<string, object>();
                            other.Add("httpcode", errorHttpCode);
                            other.Add("logmetric", logMetric);

                            consolidated.Add(consolidatedApdex);
                            consolidated.Add(other);

                            Dictionary<string, object> apdex = new Dictionary<string, object>();
                            apdex["ns"] = string.Format("transaction/http/{0}", (methodName1.Replace("()", "").ToLower()));
                            apdex["name"] = "apdex";

                            Dictionary<string, object> appApdex = new Dictionary<string, object>();
                            appApdex.Add("ns", string.Empty);
                            appApdex.Add("name", "apdex");

                            // The same consolidated list is attached twice, once under the
                            // application-level apdex entry with an empty namespace and once under
                            // the transaction namespace, so the single error counts at both
                            // levels.
                            List<object> consolidatedApp = new List<object>();
                            consolidatedApp.Add(appApdex);
                            consolidatedApp.Add(consolidated);

                            List<object> consolidatedTrans = new List<object>();
                            consolidatedTrans.Add(apdex);
                            consolidatedTrans.Add(consolidated);

                            List<object> consolidatedList = new List<object>();
                            consolidatedList.Add(consolidatedApp);
                            consolidatedList.Add(consolidatedTrans);

                            List<object> consolidatedData = new List<object>();
                            consolidatedData.Add(endTime);
                            consolidatedData.Add(reqTime);
                            consolidatedData.Add(consolidatedList);

                            dataAgentId.StringData = JSONAdaptor.JSONFormatter.Instance.ToJSON(consolidatedData);

                            #endregion

                            // The metric payload is queued before the trace payload, so Execute
                            // sends them in that order.
                            UpdateAgentIdentifier(dataAgentId);
                            UpdateAgentIdentifier(agentId);

                            AgentLogger.Instance.Log.Debug("Added app crash data in queue.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while processing UpdateExceptionData.. {0}, {1}", new object[] { ex.Message, ex.StackTrace.ToString() });
            }
        }

        /// <summary>
        /// One send cycle. License and credit codes skip the cycle, and so does a deletable
        /// instance; other stop codes go through a backoff. Then an empty queue either ends the
        /// cycle or gets an empty data item while the IIS site is up, every queued item is sent and
        /// its reply handled, and finally config updates, thread profiles and the log-level rule
        /// run.
        /// </summary>
        public void Execute()
        {
            AgentLogger.Instance.Log.DebugFormat("Execute called in Agentinstancemanager for {0}, {1}:{2}", new object[] { AgentRawName, AgentName, InstanceId});
            if (dataQueue == null || dataUpdateQueue == null || CommunicationService == null)
            {
                return;
            }
            if (!CanExecute)
            {
                // CanExecute returns false only with a non-null status, so the status can be read
                // again here.
                if (CommunicationService.CommunicationStatus.Status.CodeType == ResponseCodeType.LicenseExpired || CommunicationService.CommunicationStatus.Status.CodeType == ResponseCodeType.InsufficientCredits)
                {
                    return;
                }
                // An instance whose info file already allows deletion sends nothing more from
                // Execute.
                if (AgentUtility.CanDeleteInstance(AgentUtility.GetInfoFilePath(AgentRawName)))
                {
                    return;
                }

                // Backoff under a delete or invalid status: the counter grows on each call, and a
                // cycle runs only when the counter is a multiple of the step. Calls 1 to 10 all
                // run, 11 to 30 run on even counts, 31 to 60 on multiples of 5 (35, 40, ...), and
                // from 61 on multiples of 15 (75, 90, ...).
                marked_for_deletion_counter++;
                int modulo = marked_for_deletion_counter > 60 ? 15 : (marked_for_deletion_counter > 30 ? 5 : (marked_for_deletion_counter > 10 ? 2 : 1));
                if (marked_for_deletion_counter % (modulo) != 0)
                {
                    return;
                }
            }
            else
            {
                marked_for_deletion_counter = 0;
            }

            // With nothing queued, an empty data item is sent only while W3SVC, the site and its
            // application pool are all active, so a running but idle site still produces a send
            // each cycle.
            if (dataQueue.Count == 0)
            {
                if (!CanSendEmptyData())
                {
                    return;
                }
                lock (dataQueueLock)
                {
                    dataQueue.Enqueue(new AgentIdentifier() { Operation = "data", StringData = String.Empty });
                }
            }
            if (dataQueue.Count > 0)
            {
                try
                {
                    AgentLogger.Instance.Log.DebugFormat("Metric container count: {0}", new object[] { dataQueue.Count.ToString() });

                    // The count is read once, so items that arrive while this loop sends wait for
                    // the next cycle. The null check lets the remaining iterations pass without
                    // work when a reply handled inside the loop has already shut the instance down
                    // and cleared dataQueue.
                    for (int i = dataQueue.Count; i > 0; i--)
                    {
                        if(dataQueue == null)
                        {
                            continue;
                        }

                        AgentIdentifier id;
                        lock (dataQueueLock)
                        {
                            id = dataQueue.Dequeue();
                        }

                        if (id == null)
                        {
                            continue;
                        }

                        if (CommunicationService.CommProtocol != null)
                        {
                            AgentLogger.Instance.Log.DebugFormat("Agent id while sending {0}:{1}. operation {2}, comm type {3}", new object[] { id.Name, id.InstanceId, id.Operation, CommunicationService.CommProtocol.GetType().ToString() });
                            // Each reply is handled before the next item is sent, so a stop code
                            // in one reply takes effect at once. A null status is logged, and
                            // HandleResponse's catch then absorbs the failed read.
                            ICommunicationStatus commStatus = CommunicationService.CommProtocol.Send(id.Operation, id.StringData, null);
                            if (commStatus == null)
                            {
                                AgentLogger.Instance.Log.Error("commStatus is null in execute after send");
                            }
                            HandleResponse(commStatus);
                        }
                    }
                    // These steps run only in cycles that had something queued; an exception from
                    // any send skips them and the rule for that cycle.
                    SendAgentConfigUpdateData();
                    SendThreadProfileData();

                    loglevelUpdateRule.ExecuteRule();
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while iterating metricContainer in AgentInstanceManager: {0}", new object[] { ex.Message });
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}", new object[] { ex.StackTrace.ToString() });
                }                
            }
        }

        /// <summary>
        /// Checks the IIS web service first, then the site, then its application pool. The site
        /// name comes from a reverse lookup in monitoredAppNames: the key of the first entry whose
        /// value equals AgentName.
        /// </summary>
        private bool CanSendEmptyData()
        {
            if (!IISManager.IsW3SVCRunning())
            {
                AgentLogger.Instance.Log.Warn("W3SVC service in not running.");
                return false;
            }

            string siteName = monitoredAppNames.FirstOrDefault(x => x.Value == AgentName).Key;

            if (!IISManager.IsSiteActive(siteName, null))
            {
                AgentLogger.Instance.Log.WarnFormat("Site for the application {0} is not active.", new object[] { siteName });
                return false;
            }

            if (!IISManager.IsApplicationPoolActive(siteName))
            {
                AgentLogger.Instance.Log.WarnFormat("Application pool for the application {0} is not active.", new object[] { siteName });
                return false;
            }

            return true;
        }

        private void SendThreadProfileData()
        {
            threadProfilingManager.Execute(ConfigManager);
        }

        // Send config update data - ie., App Key = value
        private void SendAgentConfigUpdateData()
        {
            // Nothing is sent when the RUM manager adds no keys; a failure while collecting them
            // is logged, and any keys added before the failure are still sent.
            IDictionary<string, object> map = new Dictionary<string, object>();
            GetDataForAgentConfigUpdate(map);
            if (map.Count > 0)
            {
                CommunicationService.CommProtocol.SendAgentConfig(map, null);
            }
        }

        private void GetDataForAgentConfigUpdate(IDictionary<string, object> dataMap)
        {
            try
            {
                rumDataManager.AddRUMAppKeysToSend(dataMap);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", new object[] { ex.ToString() });
            }
        }

        /// <summary>
        /// Adds the hidden config map under agent_specific_info only when the config has been
        /// modified and config sending is enabled; a failure is logged and leaves dataMap with
        /// whatever it already held.
        /// </summary>
        private void AddConfigMap(Hashtable dataMap)
        {
            try
            {
                if (!configurationManager.GetIsConfigModified())
                {
                    return;
                }

                AgentLogger.Instance.Log.Debug("Configuration Modified.. Sending configuration..");

                if (!ConfigManager.GetCanSendConfig())
                {
                    return;
                }

                Hashtable hiddenConfigMap = GetHiddenConfigMap();
                if (hiddenConfigMap != null && hiddenConfigMap.Count > 0)
                {
                    dataMap["agent_specific_info"] = hiddenConfigMap;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", new object[] { ex.ToString() });
            }
        }

        /// <summary>
        /// A non-empty hidden map is stamped with the config's last modified time; an empty map is
        /// returned unchanged.
        /// </summary>
        private Hashtable GetHiddenConfigMap()
        {
            Hashtable map = ConfigManager.GetHiddenConfigMap();
            if (map.Count > 0)
            {
                map["last.modified.time"] = ConfigManager.GetLastModifiedTime();
            }
            return map;
        }

        /// <summary>
        /// Maps a reply code to an action. Stop codes disable config sending, store the status and
        /// call ShutDown. Delete and invalid codes shut down only once the info file allows
        /// deletion; until then they disable sending and store the status. UnManageAgent disables
        /// sending, and ManageAgent or LicenseOk enables it again. A null commStatus throws on the
        /// first read and is logged by the catch.
        /// </summary>
        private void HandleResponse(ICommunicationStatus commStatus)
        {
            try
            {
                if(commStatus.Status != null)
                {
                    ResponseCodeType codeType = commStatus.Status.CodeType;
                    switch (codeType)
                    {

                        case ResponseCodeType.LicenseExpired:
                        case ResponseCodeType.InsufficientCredits:
                        case ResponseCodeType.Exception:
                        // LicenseInstancesExceeded and Exception shut the instance down just as an expired
                        // license does.
                        case ResponseCodeType.LicenseInstancesExceeded:
                            configurationManager.SetCanSendConfig(false);
                            CommunicationService.UpdateStatus(commStatus);
                            ShutDown(commStatus.Status);
                            break;
                        case ResponseCodeType.Normal:
                            break;
                        case ResponseCodeType.AgentDelete:
                        case ResponseCodeType.AgentInvalid:
                            if (AgentUtility.CanDeleteInstance(AgentUtility.GetInfoFilePath(AgentRawName)))
                            {
                                AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Now shutting down.");
                                configurationManager.SetCanSendConfig(false);
                                CommunicationService.UpdateStatus(commStatus);
                                ShutDown(commStatus.Status);
                            }
                            else
                            {
                                AgentLogger.Instance.Log.Warn("Agent is in Marked_for_Deleted state. Will be shut down soon");
                                configurationManager.SetCanSendConfig(false);
                                CommunicationService.UpdateStatus(commStatus);
                            }
                            break;
                        case ResponseCodeType.UnManageAgent:
                            configurationManager.SetCanSendConfig(false);
                            CommunicationService.UpdateStatus(commStatus);
                            break;
                        case ResponseCodeType.ManageAgent:
                        case ResponseCodeType.LicenseOk:
                            configurationManager.SetCanSendConfig(true);       // Retry after some time
                            CommunicationService.UpdateStatus(commStatus);
                            break;
                        case ResponseCodeType.ConfigUpdated:
                            // Nothing here
                            break;
                        case ResponseCodeType.Empty:
                            // Nothing here
                            break;
                        case ResponseCodeType.LicenseKeyChanged:
                            // Nothing here
                            break;
                        case ResponseCodeType.NotConnected:
                            // Nothing here
                            break;
                    }
                    HandleResponseData(commStatus.Data);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while handling response in instance manager {0}-{1}", AgentRawName, e.Message);
            }

        }

        /// <summary>
        /// Looks for {"data": {"thread.profile.duration": n}} in the reply and stores n in
        /// ThreadProfileConfig, creating it on first use; GetResponseData later reports the value
        /// once. Exceptions here reach HandleResponse's catch.
        /// </summary>
        private void HandleResponseData(object data)
        {
            Hashtable dataAsMap = data as Hashtable;
            if (dataAsMap != null && dataAsMap.ContainsKey("data"))
            {
                Hashtable dataMap = dataAsMap["data"] as Hashtable;
                if (dataMap.ContainsKey("thread.profile.duration"))
                {
                    if (ThreadProfileConfig == null)
                    {
                        ThreadProfileConfig = new ThreadProfileConfigData();
                    }
                    long duration = Convert.ToInt64(dataMap["thread.profile.duration"]);
                    ThreadProfileConfig.SetThreadProfileDuration(duration);
                }
            }
        }

        /// <summary>
        /// Stops in dependency order. The processing queue stops first so that no new items reach
        /// dataQueue; then dataQueue is cleared and dropped, config listening and the communication
        /// service stop, and the shutdown is recorded in the instance's info file and appended to
        /// shutdown.log. The queue null checks let a repeated call pass those steps, and failures
        /// writing shutdown.log are ignored.
        /// </summary>
        public void ShutDown(IResponseCode status)
        {
            AgentLogger.Instance.Log.InfoFormat("releaseing {0}", new object[] { AgentRawName });
            if(dataUpdateQueue != null)
            {
                dataUpdateQueue.Stop();
            }

            // Every entry point tests these two null fields to detect a shut-down instance.
            dataUpdateQueue = null;
            AgentLogger.Instance.Log.InfoFormat("update queue stopped {0}", new object[] { AgentRawName });
            if(dataQueue != null)
            {
                lock (dataQueueLock)
                {
                    dataQueue.Clear();
                }
            }

            dataQueue = null;
            AgentLogger.Instance.Log.InfoFormat("data queue stopped {0}", new object[] { AgentRawName });
            
            if(configurationManager != null)
            {
                configurationManager.StopListening();
            }
            AgentLogger.Instance.Log.InfoFormat("config stopped {0}", new object[] { AgentRawName });
            if(CommunicationService != null)
            {
                CommunicationService.Stop(null);
            }

            AgentLogger.Instance.Log.InfoFormat("communication service stopped {0}", new object[] { AgentRawName });
            AgentUtility.ShutdownInstance(Path.Combine(AgentUtility.GetDotNetAgentPath() + "\\" + AgentRawName, "calterio.net.info"));
            AgentLogger.Instance.Log.CriticalErrorFormat("Application instance {0} is shutting down. No more communication will take place. Instance may have been deleted/license expired/exception received from collector", new object[] { AgentRawName });
            try
            {
                string logFilePath = Path.Combine(AgentUtility.GetDotNetAgentPath(), "shutdown.log");
                if(status != null)
                    File.AppendAllText(logFilePath, string.Format("{0:G} {1} Agent shutdown - Code :{2} ; Type: {3} \r\nMessage {4}\r\n ",DateTime.Now, AgentRawName, status.Code, status.CodeType, status.Message));
                else
                    File.AppendAllText(logFilePath, string.Format("{0:G} {1} Agent shutdown", DateTime.Now, AgentRawName));
            }
            catch (Exception )
            { }
        }


        /// <summary>
        /// External shutdown entry. It passes the last status, if any, but does not disable config
        /// sending first as the reply-code path does.
        /// </summary>
        public void ShutdownManager()
        {
            ShutDown(CommunicationService.CommunicationStatus != null ? CommunicationService.CommunicationStatus.Status : null);
        }

        /// <summary>
        /// Runs for each item the processing queue delivers. The lock pairs with Execute's Dequeue
        /// and ShutDown's Clear, so operations on this Queue do not interleave.
        /// </summary>
        private void dataUpdateQueue_DoWork(object sender, ProcessingQueueEventArgs<AgentIdentifier> args)
        {
            lock (dataQueueLock)
            {
                dataQueue.Enqueue(args.Work);
            }
        }

        /// <summary>
        /// Expects {"result": true, "data": {...}}. A missing result leaves null, which fails the
        /// bool cast, so the catch logs it and result stays false; a null reply fails the same way.
        /// Connected is raised whenever result is true and data is a table, whether or not an
        /// instance id could be read from it.
        /// </summary>
        private void CommunicationService_AgentInstanceConnected(object sender, InstanceEventArgs e)
        {
            Hashtable dataAsMap = e.ConnectionResponseData as Hashtable;
            bool result = false;

            try
            {
                object resultObject = null;

                if (dataAsMap.ContainsKey("result"))
                {
                    resultObject = dataAsMap["result"];
                }
                result = (bool)resultObject;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parsing result : {0} ", new object[] { ex.Message });
                AgentLogger.Instance.Log.ErrorFormat("st : {0} ", new object[] { ex.StackTrace.ToString() });
            }

            if (result)
            {
                object dataObject = null;

                if (dataAsMap.ContainsKey("data"))
                {
                    dataObject = dataAsMap["data"];
                }

                Hashtable dataDict = dataObject as Hashtable;

                if (dataDict != null)
                {
                    result = ProcessInstanceInfo(dataDict);

                    if (Connected != null)
                    {
                        Connected(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the config files when the communication service asks for it; without a config
        /// manager this only logs.
        /// </summary>
        private void CommunicationService_RefreshConfigurationNeeded(object sender, EventArgs e)
        {
            try
            {
                if (configurationManager != null)
                {
                    AgentLogger.Instance.Log.DebugFormat("Config file being refreshed {0}", configurationManager.GetConfigFile<IAgentConfig>());
                    configurationManager.RefreshConfiguration();
                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("No config handler for {0}", new object[] { AgentRawName });
                }
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error while refreshing configuration {0}", new object[] { exception.Message });
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", exception.StackTrace);
            }
        }

        /// <summary>
        /// Passes the last known status, if any, so shutdown.log records why the instance stopped.
        /// </summary>
        private void CommunicationService_AgentInstanceShutDown(object sender, EventArgs e)
        {
            ShutDown(CommunicationService.CommunicationStatus != null ? CommunicationService.CommunicationStatus.Status : null);
        }

        private void ResponseManager_UpdateAvailable(object sender, UpdateEventArgs e)
        {
            AgentLogger.Instance.Log.Info("UpdateAvailable for multi instance");
            CheckUpdate(e);
        }

        private void ResponseManager_UpdateCancelled(object sender, UpdateEventArgs e)
        {
            AgentLogger.Instance.Log.Info("UpdateCancelled for multi instance");
            if (UpdateCancelled != null)
            {
                UpdateCancelled(this, e);
            }
        }

        /// <summary>
        /// UpdateAvailable is raised only when it has a subscriber and the protocol is HTTP-based;
        /// otherwise the update notice has no effect here.
        /// </summary>
        private void CheckUpdate(UpdateEventArgs e)
        {
            if (UpdateAvailable != null && CommunicationService != null && CommunicationService.CommProtocol != null)
            {
                if (CommunicationService.CommProtocol is IHttpCommunicationProtocol)
                {
                    UpdateAvailable(this, e);
                }
            }
        }

        /// <summary>
        /// Reads the server-assigned id from {"instance-info": {"instanceid": "..."}} and copies it
        /// into the protocol's instance info. Returns true only when both steps complete; a missing
        /// key or a value that is not a table returns false and leaves InstanceId unchanged.
        /// </summary>
        private bool ProcessInstanceInfo(Hashtable dataDict)
        {
            bool result = false;

            try
            {
                if (dataDict.ContainsKey("instance-info"))
                {
                    Hashtable instanceInfo = dataDict["instance-info"] as Hashtable;

                    if (instanceInfo != null)
                    {
                        try
                        {
                            InstanceId = (string)instanceInfo["instanceid"];
                            if (CommunicationService.CommProtocol != null)
                            {
                                (CommunicationService.CommProtocol as IHttpCommunicationProtocol).AgentInstanceInfo.InstanceId = InstanceId;
                            }
                            result = true;
                            AgentLogger.Instance.Log.InfoFormat("Instance Id {0} successfully created for {1}", new object[] { InstanceId, AgentRawName});
                        }
                        catch (Exception e1)
                        {
                            result = false;
                            AgentLogger.Instance.Log.ErrorFormat("Exception when reading instance info. {0}", new object[] { e1.Message});
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception when parsing instance info. {0}", new object[] { e.Message });
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", new object[] { e.StackTrace.ToString() });
            }

            return result;
        }

        /// <summary>
        /// Send buffer drained by Execute. It starts non-null, but ShutDown sets it to null, so the
        /// null checks elsewhere also serve as a shutdown test. Every Enqueue, Dequeue and Clear
        /// holds dataQueueLock.
        /// </summary>
        private Queue<AgentIdentifier> dataQueue = new Queue<AgentIdentifier>();
        private readonly object dataQueueLock = new object();
        /// <summary>
        /// Created by Initialize and set to null by ShutDown; it stays null for an instance found
        /// shut down at start.
        /// </summary>
        private ProcessingQueue<AgentIdentifier> dataUpdateQueue;
        private IConfigurationManager configurationManager;
        private volatile bool isInitialized = false;
        private volatile IRule loglevelUpdateRule;
        private BasicTypes.ThreadProfiling.IThreadProfilingManager threadProfilingManager;
        private BasicTypes.RealUserMonitoring.IRUMDataManager rumDataManager;
        private IReadOnlyStringDictionary monitoredAppNames;
        /// <summary>
        /// Counts Execute calls made under a delete or invalid status, for the backoff; reset by
        /// any cycle where CanExecute is true.
        /// </summary>
        private int marked_for_deletion_counter = 0;

        /// <summary>
        /// Only logs the container's map size; no state changes.
        /// </summary>
        public void UpdateAgentContainer(IAgentContainer agentContainer)
        {
            AgentLogger.Instance.Log.DebugFormat("map count {0}.", new object[] { agentContainer.AgentMap.Count.ToString() });
            
            AgentLogger.Instance.Log.DebugFormat("map count {0}.", new object[] { agentContainer.AgentMap.Count.ToString() });
        }

        /// <summary>
        /// Hands out the pending thread profile duration once. After it is copied,
        /// ThreadProfileConfig is cleared, so the next call returns an empty table until another
        /// reply sets a duration. Any exception is swallowed and yields whatever was added so far.
        /// </summary>
        public Hashtable GetResponseData()
        {
            Hashtable responseData = new Hashtable();
            try
            {
                if (ThreadProfileConfig != null)
                {
                    responseData["thread.profile.duration"] = ThreadProfileConfig.ThreadProfileDuration;
                    ThreadProfileConfig = null;
                }
            }
            catch
            {

            }
            return responseData;
        }
    }
}
