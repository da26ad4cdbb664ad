/*
 * Runs one monitored application's agent instance: it prepares the instance's folder and config
 * files, wires a per-instance communication service, and relays collected data to the collector.
 * Callers hand data in through UpdateAgentIdentifier. A ProcessingQueue worker moves each item
 * into a locked in-memory queue, and a job runner drains that queue by calling Execute while
 * CanExecute is true. Each collector response can turn config sending on or off or shut the
 * instance down for good. ShutDown stops every worker, nulls both queues, and marks the instance's
 * info file so a later Initialize refuses to start it again. Connection, update and config events
 * from the communication layer are re-raised to the owning service, which also keys this manager
 * in its agent map by instance id.
 */
namespace DotNetAgent.AgentService.AgentManager
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using Dalvavio.Threading;

    using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Communication;
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Managers;
    using DotNetAgent.BasicTypes.Protocol;
    using DotNetAgent.BasicTypes.Services;
    using DotNetAgent.Util;

    using WelreRel.DotNetAgent.BasicTypes.Logging;
    using WelreRel.DotNetAgent.Logging;

    /// <summary>
    /// This class manages communication and config for each agent instance (application).
    /// Single point of communication with application.
    /// Parses responses from collector.
    /// Queues up data for periodic sending.
    /// </summary>
    public class AgentInstanceManager : IAgentInstanceManager, IJobExecuter, IShutdownHandler
    {
        /// <summary>
        /// Update available for this instance being managed.
        /// </summary>
        public event EventHandler<UpdateEventArgs> UpdateAvailable;

        /// <summary>
        /// Config refreshed for an agent instance.
        /// update info from agent service to agent map so that
        /// update availability is available to other agent instanced.
        /// </summary>
        public event EventHandler<EventArgs> ConfigRefreshed;

        /// <summary>
        /// Update cancelled for this instance being managed.
        /// </summary>
        public event EventHandler<EventArgs> UpdateCancelled;

        /// <summary>
        /// connection has been received with valid configuration.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        /// <summary>
        /// configuration manager object being communicated to.
        /// </summary>
        private IConfigurationManager configurationManager;

        /// <summary>
        /// data queue for this instance being managed
        /// </summary>
        private ProcessingQueue<AgentIdentifier> dataUpdateQueue;

        /// <summary>
        /// dat queue for this instance being managed
        /// </summary>
        private Queue<AgentIdentifier> dataQueue = new Queue<AgentIdentifier>();

        /// <summary>
        /// whether this instance manager is initialized.
        /// </summary>
        private volatile bool isInitialized;

        /// <summary>
        /// initialize life cycle for this instance management.
        /// </summary>
        public AgentInstanceManager(string instanceId, Guid agentId, string agentName, bool autoInitialize)
        {
            // The instance id given here is provisional: Initialize replaces it with the one read
            // from the info file, and ProcessInstanceInfo can replace it again with the
            // collector's value.
            this.InstanceId = instanceId;
            this.AgentName = agentName;
            this.AgentUniqueId = agentId;
            // Passing false defers all file, queue and network setup until a caller runs
            // Initialize explicitly.
            if (autoInitialize)
            {
                this.Initialize();
            }
        }

        /// <summary>
        /// initialize life cycle for this instance management without an instance id.
        /// </summary>
        public AgentInstanceManager(Guid agentId, string agentName, bool autoInitialize)
            : this(string.Empty, agentId, agentName, autoInitialize)
        {
        }

        /// <summary>
        /// Gets agent name
        /// </summary>
        public string AgentName { get; private set; }

        /// <summary>
        /// Gets instance id
        /// </summary>
        public string InstanceId { get; private set; }

        /// <summary>
        /// Gets unique agent id
        /// </summary>
        public Guid AgentUniqueId { get; private set; }

        /// <summary>
        /// Gets a value indicating whether initialized.
        /// </summary>
        public bool IsInitialized => this.isInitialized;

        /// <summary>
        /// Gets config manager
        /// </summary>
        public IConfigurationManager ConfigManager => this.configurationManager;

        /// <summary>
        /// Gets communication service
        /// </summary>
        public IAgentInstanceCommunicationService CommunicationService { get; private set; }

        /// <summary>
        /// Gets a value indicating whether can send.
        /// </summary>
        public bool CanExecute
        {
            get
            {
                // Starts optimistic, so an exception thrown while reading the status leaves
                // sending allowed; the exception is only logged.
                bool canSend = true;
                try
                {
                    // The queues and service are null before Initialize completes, after an early
                    // return for a deleted instance, and after ShutDown nulls them. In all of
                    // these states nothing can be sent.
                    if (this.dataQueue == null || this.dataUpdateQueue == null || this.CommunicationService == null)
                    {
                        return false;
                    }

                    // Only an AgentDelete status blocks sending here; other terminal codes already
                    // stop the instance through HandleResponse and ShutDown.
                    if (this.CommunicationService.CommunicationStatus != null)
                    {
                        if (this.CommunicationService.CommunicationStatus.Status.CodeType == ResponseCodeType.AgentDelete)
                        {
                            canSend = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception in can execute: {0}, {1}", e.Message, e.StackTrace.ToString());
                }

                return canSend;
            }
        }

        /// <summary>
        /// Gets update info
        /// </summary>
        public IUpdateInfo UpdateInfo { get; private set; }

        /// <summary>
        /// Initialize services
        /// </summary>
        public void Initialize()
        {
            // Repeat calls return at once, so a second call never creates a second queue or
            // communication service.
            if (this.isInitialized)
            {
                return;
            }

            AgentLogger.Instance.Log.InfoFormat("Initializing agent instance for {0}, {1}", this.AgentName, this.AgentUniqueId.ToString());

            // Each agent gets its own subfolder under the common app path, named after AgentName,
            // to hold its config files.
            string appPath = Path.Combine(AgentUtility.GetAppPath(), this.AgentName);

            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }

            string infoFilePath = AgentUtility.GetInfoFilePath(this.AgentName);

            // A deleted instance returns before isInitialized is set and before any queue is
            // created, so it stays permanently unable to send: CanExecute is false and
            // UpdateAgentIdentifier drops data.
            if (AgentUtility.IsInstanceShutdown(infoFilePath))
            {
                AgentLogger.Instance.Log.CriticalError("This instance was already deleted. To create a new instance agent must be reinstalled.");
                return;
            }

            // Overwrites any instance id passed to the constructor with the one stored in the info
            // file.
            this.InstanceId = AgentUtility.GetInstanceId(infoFilePath);

            // The configuration manager must exist before the communication protocol is built,
            // because the protocol constructor takes it.
            this.InitializeConfigManager(appPath);
            // The processing queue hands each queued item to dataUpdateQueue_DoWork on its own
            // worker. That method only moves the item into dataQueue for Execute to send later.
            this.dataUpdateQueue = new ProcessingQueue<AgentIdentifier>(AgentLogger.Instance.Log, "AgentInstanceManager." + this.AgentName);
            this.dataUpdateQueue.DoWork += this.dataUpdateQueue_DoWork;

            //// maintain seperate agent instance communicator for each instance.
            this.CommunicationService = new AgentInstanceCommunicationService(new Communication.AgentInstanceCommunicationProtocol(this.configurationManager, this.AgentName, true));
            // Each handler is unsubscribed before it is subscribed, so it is attached exactly
            // once.
            this.CommunicationService.AgentInstanceConnected -= this.CommunicationService_AgentInstanceConnected;
            this.CommunicationService.AgentInstanceConnected += this.CommunicationService_AgentInstanceConnected;
            this.CommunicationService.AgentInstanceShutDown -= this.CommunicationService_AgentInstanceShutDown;
            this.CommunicationService.AgentInstanceShutDown += this.CommunicationService_AgentInstanceShutDown;
            this.CommunicationService.RefreshConfigurationNeeded -= this.CommunicationService_RefreshConfigurationNeeded;
            this.CommunicationService.RefreshConfigurationNeeded += this.CommunicationService_RefreshConfigurationNeeded;
            (this.CommunicationService.CommProtocol as IAgentInstanceCommunicationProtocol).AgentInstanceInfo.IsInstanceManaged = AgentUtility.IsInstanceManaged(infoFilePath);
            // Update notices from the response manager are forwarded through CheckUpdate and
            // ResponseManager_UpdateCancelled to this class's own events.
            this.CommunicationService.CommProtocol.ResponseManager.UpdateAvailable += this.ResponseManager_UpdateAvailable;
            this.CommunicationService.CommProtocol.ResponseManager.UpdateCancelled += this.ResponseManager_UpdateCancelled;

            // Connect runs on a thread-pool thread with this manager as its state argument, so
            // Initialize does not wait for the network. The connected handler can therefore fire
            // before or after the lines below.
            ThreadPool.QueueUserWorkItem(this.CommunicationService.Connect, this);
            AgentLogger.Instance.Log.InfoFormat("Agent Instance Manager initialzed for {0}, {1}", this.AgentName, this.AgentUniqueId.ToString());

            // The flag is set only after all wiring above succeeded, so an exception earlier
            // leaves the manager uninitialized and a later Initialize call tries again.
            this.isInitialized = true;
            // Config sending starts enabled; HandleResponse may switch it off or back on depending
            // on the collector's response codes.
            this.configurationManager.SetCanSendConfig<IAgentConfig>(true);
            this.configurationManager.SetCanSendConfig<IUpdaterConfig>(true);
            this.UpdateInfo = new UpdateInfo(AgentUtility.GetUpdateInfoPath());
        }

        /// <summary>
        /// Initialize config manager.
        /// </summary>
        /// <param name="configDirPath">config dir path</param>
        private void InitializeConfigManager(string configDirPath)
        {
            // Four config files are expected in the agent folder: the main config plus
            // merge-pattern, drop-pattern and background-transaction files.
            string configFile = configDirPath + "\\calterio.conf";
            string mergeFile = configDirPath + "\\transaction_merge_patterns.conf";
            string dropFile = configDirPath + "\\transaction_drop_patterns.conf";
            string backTransFile = configDirPath + "\\background_transaction.conf";

            // The environment variable is chosen by pointer size: 8 bytes means a 64-bit process,
            // otherwise the x86 variable is read. It is read from the machine scope, and its value
            // is the install folder that holds the default files.
            string prgFilesdir = Environment.GetEnvironmentVariable(
                IntPtr.Size == 8 ? "APM_INSIGHT_NET_INS_PATHx64" : "APM_INSIGHT_NET_INS_PATHx86",
                EnvironmentVariableTarget.Machine);

            // A default file is copied only when the per-agent file is missing, so files the user
            // has edited are kept. Each of the four files follows the same pattern.
            if (!File.Exists(configFile))
            {
                string defaultfile = prgFilesdir + @"\DotNetAgent\calterio.conf";

                //// create new properties file
                File.Copy(defaultfile, configFile, true);
            }

            if (!File.Exists(mergeFile))
            {
                string defaultfile = prgFilesdir + @"\DotNetAgent\transaction_merge_patterns.conf";

                ////create new properties file
                File.Copy(defaultfile, mergeFile, true);
            }

            if (!File.Exists(dropFile))
            {
                string defaultfile = prgFilesdir + @"\DotNetAgent\transaction_drop_patterns.conf";

                ////create new properties file
                File.Copy(defaultfile, dropFile, true);
            }

            if (!File.Exists(backTransFile))
            {
                string defaultfile = prgFilesdir + @"\DotNetAgent\background_transaction.conf";

                ////create new properties file
                File.Copy(defaultfile, backTransFile, true);
            }

            AgentLogger.Instance.Log.InfoFormat("Log file path {0}", configFile);

            // The application.name property is rewritten on every initialization whenever a name
            // is present, so the file always matches AgentName.
            if (!string.IsNullOrEmpty(this.AgentName))
            {
                this.UpdateApplicationName(configFile, this.AgentName);
            }

            // The configuration manager is built only after all four files exist in the folder.
            this.configurationManager = new DotNetAgent.Config.ConfigurationManager(configDirPath);
        }

        /// <summary>
        /// Update application name
        /// </summary>
        /// <param name="configFilePath">config file path</param>
        /// <param name="applicationName">application name</param>
        private void UpdateApplicationName(string configFilePath, string applicationName)
        {
            // Reads every property, changes only application.name, and writes the full set back to
            // the same file.
            PropertyFileReader reader = PropertyFileReader.ReadFromFile(configFilePath);
            reader.Properties["application.name"] = applicationName;
            PropertyFileWriter writer = new PropertyFileWriter(reader.Properties, configFilePath);
            writer.ReplaceProperties(configFilePath);
            AgentLogger.Instance.Log.InfoFormat("application name is {0}", applicationName);
        }

        /// <summary>
        /// First stage of the send path: validates the item and queues it on the processing queue.
        /// Items reach the collector only when Execute later drains dataQueue.
        /// </summary>
        public void UpdateAgentIdentifier(AgentIdentifier agentId)
        {
            // After ShutDown, or before a successful Initialize, the queues are null and incoming
            // data is silently dropped.
            if (this.dataQueue == null || this.dataUpdateQueue == null)
            {
                return;
            }

            // Data whose instance id differs from this manager's current InstanceId is logged and
            // discarded rather than sent under the wrong instance.
            if (agentId.InstanceId != this.InstanceId)
            {
                AgentLogger.Instance.Log.ErrorFormat(
              "Agent Id different from the one which was initialized. Data will not be sent to server. AgentName in manager: {0}, AgentId from parameter: {1}, AgentId from Manager: {2}, InstanceId from Manager: {3}", this.AgentName, agentId.ToString(), this.AgentUniqueId.ToString(), this.InstanceId);
                return;
            }

            this.dataUpdateQueue.QueueForWork(agentId);
        }

        /// <summary>
        /// Execute content to be sent through communication protocol
        /// </summary>
        public void Execute()
        {
            AgentLogger.Instance.Log.DebugFormat("Execute called in Agentinstancemanager for {0}, {1}:{2}", this.AgentName, this.AgentUniqueId.ToString(), this.InstanceId);

            // Stops here when the manager is not set up, is shut down, or was deleted by the
            // collector. In that case queued data stays where it is or was already cleared.
            if (!this.CanExecute)
            {
                return;
            }

            string currentAppPath = string.Empty;
            if (this.dataQueue.Count > 0)
            {
                try
                {
                    AgentLogger.Instance.Log.DebugFormat("Metric container count: {0}", this.dataQueue.Count.ToString());

                    // The count is taken once, so items enqueued while this loop runs wait for the
                    // next Execute. Each pass dequeues a single item.
                    for (int i = this.dataQueue.Count; i > 0; i--)
                    {
                        // The field is copied to a local on every pass because ShutDown can set it
                        // to null from another thread at any moment.
                        Queue<AgentIdentifier> queue = this.dataQueue;
                        if (queue != null)
                        {
                            AgentIdentifier agentContainer;
                            lock (queue)
                            {
                                // Dequeues under the same lock dataUpdateQueue_DoWork uses for
                                // Enqueue. The count is re-checked inside the lock because
                                // ShutDown may have cleared the queue.
                                agentContainer = queue.Count > 0 ? queue.Dequeue() : null;
                            }

                            if (agentContainer != null)
                            {
                                currentAppPath = agentContainer.ApplicationPath;
                                if (this.CommunicationService.CommProtocol != null)
                                {
                                    AgentLogger.Instance.Log.DebugFormat("Agent id while sending {0}:{1}. operation {2}, comm type {3}", agentContainer.AgentUniqueId.ToString(), agentContainer.InstanceId, agentContainer.Operation, this.CommunicationService.CommProtocol.GetType().ToString());
                                    // Sends the item's operation and string payload synchronously
                                    // and gets the collector's status back.
                                    ICommunicationStatus status = this.CommunicationService.CommProtocol.Send(agentContainer.Operation, agentContainer.StringData, null);

                                    if (status == null)
                                    {
                                        AgentLogger.Instance.Log.Error("commStatus is null in execute after send");
                                    }

                                    // Every response is handled in order. If it triggers ShutDown,
                                    // later passes find a null queue and skip, and an exception
                                    // inside the loop ends it at the catch below.
                                    this.HandleResponse(status);
                                }
                            }
                        }
                    }

                    // ConfigRefreshed is raised once per non-empty drain, after all sends, so the
                    // service can share refreshed update info with other instances.
                    if (this.ConfigRefreshed != null)
                    {
                        this.ConfigRefreshed(this, new EventArgs());
                    }
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while iterating metricContainer in AgentInstanceManager: {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Handle response returned from collector
        /// </summary>
        /// <param name="commStatus">communication status</param>
        private void HandleResponse(ICommunicationStatus commStatus)
        {
            try
            {
                // A null status throws inside the try and is only logged; no state changes.
                switch (commStatus.Status.CodeType)
                {
                    // These six codes are terminal. Config sending is disabled, the status is
                    // recorded, and the instance is shut down and marked in its info file.
                    case ResponseCodeType.LicenseExpired:
                    case ResponseCodeType.LicenseInstancesExceeded:
                    case ResponseCodeType.InsufficientCredits:
                    case ResponseCodeType.AgentShutdown:
                    case ResponseCodeType.AgentDelete:
                    case ResponseCodeType.Exception:
                        this.configurationManager.SetCanSendConfig<IAgentConfig>(false);
                        this.configurationManager.SetCanSendConfig<IUpdaterConfig>(false);
                        this.CommunicationService.UpdateStatus(commStatus);
                        this.ShutDown(commStatus.Status);
                        break;
                    // Unmanaging stops config sending but keeps the instance alive; ManageAgent or
                    // LicenseOk switches sending back on.
                    case ResponseCodeType.UnManageAgent:
                        this.configurationManager.SetCanSendConfig<IAgentConfig>(false);
                        this.configurationManager.SetCanSendConfig<IUpdaterConfig>(false);
                        this.CommunicationService.UpdateStatus(commStatus);
                        break;
                    case ResponseCodeType.ManageAgent:
                    case ResponseCodeType.LicenseOk:
                        this.configurationManager.SetCanSendConfig<IAgentConfig>(true);
                        this.configurationManager.SetCanSendConfig<IUpdaterConfig>(true);
                        this.CommunicationService.UpdateStatus(commStatus);
                        break;
                    // Empty and any other code leave config flags and the recorded status
                    // unchanged.
                    case ResponseCodeType.Empty:
                        break;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while handling response in instance manager {0}-{1}", this.AgentName, e.Message);
            }
        }

        /// <summary>
        /// Shutdown services
        /// </summary>
        /// <param name="status">response</param>
        public void ShutDown(IResponseCode status)
        {
            AgentLogger.Instance.Log.InfoFormat("releaseing {0}", this.AgentName);
            // Stopping the processing queue first keeps new items from being moved into dataQueue
            // while it is cleared.
            if (this.dataUpdateQueue != null)
            {
                this.dataUpdateQueue.Stop();
            }

            // Nulling the queue fields is what makes CanExecute false and UpdateAgentIdentifier
            // drop data from then on.
            this.dataUpdateQueue = null;
            AgentLogger.Instance.Log.InfoFormat("update queue stopped {0}", this.AgentName);
            // Cleared under its own lock so that a concurrent Execute dequeue or DoWork enqueue
            // cannot interleave.
            Queue<AgentIdentifier> pendingQueue = this.dataQueue;
            if (pendingQueue != null)
            {
                lock (pendingQueue)
                {
                    pendingQueue.Clear();
                }
            }

            this.dataQueue = null;
            AgentLogger.Instance.Log.InfoFormat("data queue stopped {0}", this.AgentName);
            if (this.configurationManager != null)
            {
                // Both stops are guarded, so ShutDown can run before Initialize finished or more
                // than once.
                this.configurationManager.StopListening();
            }

            AgentLogger.Instance.Log.InfoFormat("config stopped {0}", this.AgentName);
            if (this.CommunicationService != null)
            {
                this.CommunicationService.Stop(null);
            }

            AgentLogger.Instance.Log.InfoFormat("communication service stopped {0}", this.AgentName);

            // update info to all other processes.
            string baseFolder = AgentUtility.GetAppPath() + "\\" + this.AgentName;
            // The info file in the agent folder is marked as shut down; Initialize checks this
            // mark through IsInstanceShutdown and refuses to start.
            string infFilePath = Path.Combine(baseFolder, "calterio.net.info");

            AgentUtility.ShutdownInstance(infFilePath);
            AgentLogger.Instance.Log.CriticalErrorFormat("Application instance {0} is shutting down. No more communication will take place. Instance may have been deleted/license expired/exception received from collector", this.AgentName);

            try
            {
                // A plain-text line goes to a common shutdown log, with the code, type and message
                // when a status is known. Any failure writing it is swallowed so shutdown itself
                // never throws from here.
                string shutdownLogPath = Path.Combine(AgentUtility.GetCommonApplicationDataPath(), "shutdown.log");

                if (status != null)
                {
                    File.AppendAllText(
                        shutdownLogPath,
                        string.Format("{0:G} {1} Agent shutdown - Code :{2} ; Type: {3} \r\nMessage {4}\r\n ", DateTime.Now, this.AgentName, status.Code, status.CodeType, status.Message));
                }
                else
                {
                    File.AppendAllText(
                        shutdownLogPath,
                        string.Format("{0:G} {1} Agent shutdown", DateTime.Now, this.AgentName));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shutdown agent manager
        /// </summary>
        public void ShutdownManager()
        {
            // Uses the last recorded communication status when one exists, so the shutdown log
            // names the reason; otherwise it writes the shorter line.
            this.ShutDown(this.CommunicationService != null && this.CommunicationService.CommunicationStatus != null ? this.CommunicationService.CommunicationStatus.Status : null);
        }

        /// <summary>
        /// queue data to send
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="args">work object</param>
        private void dataUpdateQueue_DoWork(object sender, ProcessingQueueEventArgs<AgentIdentifier> args)
        {
            // A local copy guards against ShutDown nulling the field between the check and the
            // enqueue; after shutdown the item is dropped.
            Queue<AgentIdentifier> queue = this.dataQueue;
            if (queue == null)
            {
                return;
            }

            // Shares the lock with Execute's dequeue, since this runs on the processing queue's
            // worker thread.
            lock (queue)
            {
                queue.Enqueue(args.Work);
            }
        }

        /// <summary>
        /// instance connected.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">instance information args</param>
        private void CommunicationService_AgentInstanceConnected(object sender, InstanceEventArgs e)
        {
            // The connection response is expected to be a Hashtable with a boolean result and a
            // nested data table.
            Hashtable dataDict = e.ConnectionResponseData as Hashtable;
            bool result = false;
            try
            {
                object resultObj = null;
                if (dataDict.ContainsKey("result"))
                {
                    resultObj = dataDict["result"];
                }

                // A missing or non-boolean result makes this cast throw; the catch logs it and
                // result stays false.
                result = (bool)resultObj;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parsing result : {0} ", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st : {0} ", ex.StackTrace.ToString());
            }

            // Only a true result goes on to read the data table; otherwise the connection is
            // ignored and Connected is not raised.
            if (result)
            {
                object dataObj = null;
                if (dataDict.ContainsKey("data"))
                {
                    dataObj = dataDict["data"];
                }

                Hashtable dataHashtable = dataObj as Hashtable;

                if (dataHashtable != null)
                {
                    // Reads the collector-assigned instance id. Connected is raised whenever the
                    // data table is present, whatever this call returns.
                    result = this.ProcessInstanceInfo(dataHashtable);

                    if (this.Connected != null)
                    {
                        //inform service for connected communication
                        this.Connected(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Checks refresh configuration event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void CommunicationService_RefreshConfigurationNeeded(
            object sender,
            EventArgs e)
        {
            try
            {
                // A refresh request before the configuration manager exists is logged and ignored.
                if (this.configurationManager != null)
                {
                    AgentLogger.Instance.Log.DebugFormat("Config file being refreshed {0}", this.configurationManager.GetConfigFile<IAgentConfig>());
                    this.configurationManager.RefreshConfiguration();
                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("No config handler for {0}", this.AgentName);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error while refreshing configuration {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Checks shutdown event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void CommunicationService_AgentInstanceShutDown(object sender, EventArgs e)
        {
            // The collector-requested shutdown reuses the same ShutDown path as terminal response
            // codes, passing the last status if any.
            this.ShutDown(this.CommunicationService.CommunicationStatus != null ? this.CommunicationService.CommunicationStatus.Status : null);
        }

        /// <summary>
        /// Checks update availability event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void ResponseManager_UpdateAvailable(object sender, UpdateEventArgs e)
        {
            AgentLogger.Instance.Log.Info("UpdateAvailable for multi instance");
            this.CheckUpdate(e);
        }

        /// <summary>
        /// Checks update cancellation event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void ResponseManager_UpdateCancelled(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("UpdateCancelled for multi instance");
            // Cancellation is re-raised with this manager as sender so the owner knows which
            // instance it concerns.
            if (this.UpdateCancelled != null)
            {
                this.UpdateCancelled(this, new EventArgs());
            }
        }

        /// <summary>
        /// Check update availability
        /// </summary>
        /// <param name="e">update arguments</param>
        private void CheckUpdate(UpdateEventArgs e)
        {
            // Update notices are forwarded only when someone subscribed and the current protocol
            // is an IHttpCommunicationProtocol; otherwise they are dropped.
            if (this.UpdateAvailable != null && this.CommunicationService != null && this.CommunicationService.CommProtocol != null && this.CommunicationService.CommProtocol is IHttpCommunicationProtocol)
            {
                this.UpdateAvailable(this, e);
            }
        }

        /// <summary>
        /// Parse instance information
        /// </summary>
        /// <param name="dataDict">data dictionary</param>
        /// <returns>true is processed successfully</returns>
        private bool ProcessInstanceInfo(Hashtable dataDict)
        {
            bool result = false;
            try
            {
                // Missing, non-table or malformed instance-info leaves result false and InstanceId
                // unchanged.
                if (dataDict.ContainsKey("instance-info"))
                {
                    Hashtable instanceInfoHash = dataDict["instance-info"] as Hashtable;
                    if (instanceInfoHash != null)
                    {
                        try
                        {
                            // InstanceId is assigned before the protocol is updated, so it keeps
                            // the new value even if the next step throws and result ends up false.
                            this.InstanceId = (string)instanceInfoHash["instanceid"];
                            // The protocol's instance info is given the same id so later sends
                            // carry it.
                            if (this.CommunicationService.CommProtocol != null)
                            {
                                (this.CommunicationService.CommProtocol as IHttpCommunicationProtocol).AgentInstanceInfo.InstanceId = this.InstanceId;
                            }

                            result = true;
                            AgentLogger.Instance.Log.InfoFormat("Instance Id {0} successfully created for {1}", this.InstanceId, this.AgentName);
                        }
                        catch (Exception te)
                        {
                            result = false;
                            AgentLogger.Instance.Log.ErrorFormat("Exception when reading instance info. {0}", te.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception when parsing instance info. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
            }

            return result;
        }

        /// <summary>
        /// Update agent container
        /// </summary>
        /// <param name="agentContainer">agent container</param>
        public void UpdateAgentContainer(IAgentContainer agentContainer)
        {
            // Moves this manager's entry in the shared map from its GUID key to its instance-id
            // key.
            AgentLogger.Instance.Log.DebugFormat("map count {0}.", agentContainer.AgentMap.Count.ToString());

            // The GUID key is compared as a string, so the map must use the Guid's default string
            // form for the removal to match.
            if (agentContainer.AgentMap.ContainsKey(this.AgentUniqueId.ToString()))
            {
                agentContainer.AgentMap.Remove(this.AgentUniqueId.ToString());
                AgentLogger.Instance.Log.DebugFormat("Removing {0} from map.", this.AgentUniqueId.ToString());

                AgentLogger.Instance.Log.DebugFormat("map count {0}.", agentContainer.AgentMap.Count.ToString());
            }

            // An existing entry under the same instance id is left in place, so the first manager
            // registered for that id is kept.
            if (!agentContainer.AgentMap.ContainsKey(this.InstanceId))
            {
                agentContainer.AgentMap[this.InstanceId] = this;
                AgentLogger.Instance.Log.DebugFormat("Adding {0} to map.", this.InstanceId);

                AgentLogger.Instance.Log.DebugFormat("map count {0}.", agentContainer.AgentMap.Count.ToString());
            }

            AgentLogger.Instance.Log.DebugFormat("map count {0}.", agentContainer.AgentMap.Count.ToString());
        }
    }
}
