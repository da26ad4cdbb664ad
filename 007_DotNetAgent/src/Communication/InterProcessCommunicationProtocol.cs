/*
 * Carries an in-process agent's connection, metric data, thread-profile data and exception reports
 * to a separate service process over a WCF named pipe, and applies the configuration the service
 * sends back. Initialize must run first: it creates the response manager that the other methods
 * use to read replies, and it reads the multi-monitor flag from service.conf. Connect builds a
 * channel proxy, registers the agent and pulls its configuration. The send methods then reuse that
 * proxy, packing agent identity and payload into a new AgentIdentifier on each call. Connect and
 * the send methods log their failures and turn them into response codes instead of throwing, and
 * after Stop drops the proxy every send skips the service call.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Communication.Response;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// Represents Inter-process communication protocol between agent in app domain and DotNet agent service which has WCF service hosted in different process.
    /// </summary>
    public class InterProcessCommunicationProtocol : CommunicationProtocol, IIPCProtocol
    {
        /// <summary>
        /// WCF channel proxy created by Connect and cleared by Stop. While it is null, each send
        /// still builds its identifier but makes no service call and returns a status with no
        /// response code.
        /// </summary>
        private IDotNetAgentService proxyService = null;
        /// <summary>
        /// Set by Initialize from the multimonitor property of service.conf. It is false when no
        /// reader was obtained or the property is missing, and it decides which configuration
        /// refresh Send performs after a data upload.
        /// </summary>
        private bool multiMonitorSupport = false;
        public InterProcessCommunicationProtocol(IConfigurationManager configManager) : base(configManager)
        {
            // Stored on this class's own property in addition to being handed to the base
            // constructor.
            this.ConfigManager = configManager;
        }

        public IConfigurationManager ConfigManager { get; protected set; }

        public override IResponseManager ResponseManager { get; protected set; }

        /// <summary>
        /// Must run before Connect or any send, because those read ResponseManager for every reply
        /// and every error code. Each call builds a fresh IPCResponseManager bound to this
        /// protocol.
        /// </summary>
        public override void Initialize(string instanceName)
        {
            this.ResponseManager = new Response.IPCResponseManager(this);
            // Removing before adding keeps at most one subscription of this handler on the
            // manager.
            this.ResponseManager.ConfigUpdated -= ResponseManager_ConfigUpdated;
            this.ResponseManager.ConfigUpdated += ResponseManager_ConfigUpdated;
            // service.conf is looked up in the agent's directory as returned by AgentUtility. The
            // reader is null-checked below, and a null reader leaves multi-monitor support off.
            string filePath = AgentUtility.GetDotNetAgentPath() + "\\service.conf";
            PropertyFileReader reader = PropertyFileReader.ReadFromFile(filePath);
            if (reader == null)
            {
                // Logged only when no reader was obtained, so the attempted path can be checked.
                AgentLogger.Instance.Log.DebugFormat("service conf path : {0}", filePath);
            }
            this.multiMonitorSupport = reader != null && reader.GetBooleanProperty("multimonitor", false);
        }

        /// <summary> 
        /// Connects DotNet Agent 
        /// </summary>
        /// <param name="param"> an object param</param>
        /// <returns>The status of the connection attempt.</returns>
        public override ICommunicationStatus Connect(object param)
        {
            // Start and end times bracket the whole attempt, and the elapsed time is logged at
            // debug level only when no exception was caught.
            DateTime startTime = DateTime.Now;
            bool connected = false;
            IResponseCode response = null;

            // param may be any object. When it is not an IAgent, the identifier is sent exactly as
            // newly constructed.
            IAgent agent = param as IAgent;
            try
            {
                // WCF builds the proxy without opening the pipe, so a service that is not running
                // usually shows up at the first call, StartAgentService, and is mapped by the
                // handlers below.
                this.proxyService = this.CreateService();
                if (this.proxyService != null)
                {
                    AgentIdentifier agentId = new AgentIdentifier();
                    if (agent != null)
                    {
                        agentId.AgentUniqueId = agent.AgentUniqueId;
                        agentId.Name = agent.ApplicationName;
                        agentId.ThreadId = agent.ThreadId;
                        agentId.ProcessId = agent.ProcessId;
                        // Operation, payload and instance id are blank at registration; the
                        // instance id comes back in the service's reply.
                        agentId.Operation = string.Empty;
                        agentId.StringData = string.Empty;
                        agentId.InstanceId = string.Empty;
                        agentId.ApplicationPath = agent.ApplicationPath;
                        agentId.ApplicationType = agent.ApplicationType;
                        // Read from the application's appSettings each time an identifier is
                        // built.
                        agentId.IsAPMEnabled = GetAPMEnabled();
                        agentId.DotNetVersion = AgentUtility.DotNetVersion;
                    }
                    if (agent != null && AgentLogger.Instance.Log.IsInfoEnabled)
                    {
                        AgentLogger.Instance.Log.InfoFormat("Connecting from IPC {0}, {1}, {2}", agent.AgentUniqueId.ToString(), agent.ApplicationName, agent.ApplicationType);
                    }
                    // StartAgentService registers the identifier. Its ResultData is the text that
                    // the response manager parses, and its InstanceId is copied onto the response
                    // code.
                    ServiceResult service = this.proxyService.StartAgentService(agentId);
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                    {
                        AgentLogger.Instance.Log.DebugFormat("response: {0}, {1}", service.ResultData, service.InstanceId ?? "null");
                    }

                    if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Response from service is {0}", service.ResultData);
                    // The response manager sees only the reply text, so the instance id is copied
                    // over from the service result separately.
                    response = this.ResponseManager.ConnectionResponse(service.ResultData);
                    response.InstanceId = service.InstanceId;

                    // Configuration is fetched only when registration succeeded and the service
                    // assigned a non-empty instance id. The lookup key combines the application
                    // name with its numeric type.
                    if (response.Result && !string.IsNullOrEmpty(response.InstanceId))
                    {
                        AgentLogger.Instance.Log.InfoFormat("Fetching configuration.");
                        ServiceResult checkResponse = this.proxyService.CheckConfiguration(GetApplicationFullName(agentId.Name, agentId.ApplicationType));
                        // The same CheckConfiguration reply feeds both the general and the
                        // transaction-specific update, and the response manager parses each one
                        // separately.
                        this.UpdateConfiguration(this.ResponseManager.UpdateConfiguration(checkResponse.ResultData), agent);
                        this.UpdateTransactionSpecificConfiguration(this.ResponseManager.UpdateTransactionSpecificConfiguration(checkResponse.ResultData), agent);
                    }
                }
                else
                {
                    // With no proxy, no call is made, response stays null and execution still
                    // falls through to the connected flag below.
                    AgentLogger.Instance.Log.CriticalErrorFormat("Service not created...");
                }


                // Reached whenever nothing above threw, including the path where no proxy was
                // created.
                connected = true;
            }
            catch (System.TimeoutException)
            {
                // A timeout or a missing pipe endpoint maps to NotConnected, and any other failure
                // maps to Exception. EndpointNotFoundException has to be caught before the general
                // handler, which would otherwise take it.
                AgentLogger.Instance.Log.CriticalError("Time out exception in Connect");
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                AgentLogger.Instance.Log.CriticalError("EndPointNotFound exception in Connect");
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Error in creating Service: {0} - {1}", e.Message, e.GetType().ToString());
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0} ", e.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.Exception);
            }

            DateTime endTime = DateTime.Now;
            if (connected)
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                {
                    AgentLogger.Instance.Log.DebugFormat("Time taken to connect is {0}", (endTime - startTime).TotalMilliseconds);
                }
            }
            // The response code is null when no proxy was created; it is wrapped and returned as
            // is.
            return new CommunicationStatus(response, null);
        }

        /// <summary>
        /// Change the service timeout to infinity.
        /// </summary>
        private IDotNetAgentService CreateService()
        {
            // Returns a channel proxy for IDotNetAgentService over a local named pipe. Any failure
            // is logged with its stack trace and rethrown, so Connect's handlers map it to a
            // response code.
            IDotNetAgentService serviceProxy = null;
            try
            {
                ChannelFactory<IDotNetAgentService> cf = new ChannelFactory<IDotNetAgentService>();

                // Every reader quota is raised to Int32.MaxValue so that large string payloads are
                // not rejected by the default XML quotas. SendTimeout is not set and keeps its
                // binding default, so a slow call can still raise the TimeoutException that
                // callers handle.
                cf.Endpoint.Binding = new NetNamedPipeBinding()
                {
                    ReceiveTimeout = TimeSpan.MaxValue,
                    ReaderQuotas =
                        new XmlDictionaryReaderQuotas()
                        {
                            MaxStringContentLength = Int32.MaxValue,
                            MaxBytesPerRead = Int32.MaxValue,
                            MaxDepth = Int32.MaxValue,
                            MaxArrayLength = Int32.MaxValue,
                            MaxNameTableCharCount = Int32.MaxValue
                        },
                    CloseTimeout = TimeSpan.MaxValue,
                    OpenTimeout = TimeSpan.MaxValue
                };

                // The service process must listen on this exact pipe address, and net.pipe on
                // localhost keeps the connection on the same machine.
                cf.Endpoint.Address = new EndpointAddress("net.pipe://localhost/DotNetAgentService");
                // CreateChannel returns the proxy without contacting the service, so a stopped
                // service is not detected here.
                serviceProxy = cf.CreateChannel();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Error in creating Service CreateService: {0} - {1}", e.Message, e.GetType().ToString());
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0} ", e.StackTrace.ToString());
                throw;
            }
            return serviceProxy;
        }

        /// <summary>
        /// False before Connect and after Stop. Otherwise the value comes from the proxy's own
        /// IsConnectionSucessful member.
        /// </summary>
        public bool IsConnectionSucessful
        {
            get
            {
                if (this.proxyService == null)
                {
                    return false;
                }
                else
                {
                    return this.proxyService.IsConnectionSucessful;
                }
            }
        }

        /// <summary>
        /// Reports only whether a proxy object exists, not whether the service has ever answered.
        /// </summary>
        public bool IsServiceCreated
        {
            get
            {
                return this.proxyService != null;
            }
        }

        /// <summary>
        /// Overload for the IPC interface. The status is only logged and has no effect on how the
        /// connection is made.
        /// </summary>
        public ICommunicationStatus Connect(object param, IPCStatus status)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
            {
                AgentLogger.Instance.Log.DebugFormat("Connecting status {0}", status.ToString());
            }
            return Connect(param);
        }

        /// <summary>
        /// Uploads a payload for one operation and, after a successful data upload, refreshes the
        /// agent's configuration. additionalInfo supplies the agent identity. Without an IAgent the
        /// identifier carries -1 for the thread and process ids, an empty Guid, empty strings and
        /// the DOTNET application type.
        /// </summary>
        public override ICommunicationStatus Send(string operation, object data, object additionalInfo)
        {
            IResponseCode response = null;
            DateTime time = DateTime.Now;
            AgentIdentifier agentId = new AgentIdentifier();

            try
            {
                int threadId = -1, processId = -1;
                Guid agentUniqueId = Guid.Empty;
                string name = string.Empty, instanceId = string.Empty, path = string.Empty;
                ApplicationType appType = ApplicationType.DOTNET;
                IAgent agent = additionalInfo as IAgent;


                if (agent != null)
                {
                    processId = agent.ProcessId;
                    threadId = agent.ThreadId;
                    agentUniqueId = agent.AgentUniqueId;
                    name = agent.ApplicationName;
                    instanceId = agent.InstanceId;
                    path = agent.ApplicationPath;
                    appType = agent.ApplicationType;
                }
                // Delegates to the base protocol to turn the operation and data into the
                // StringData text sent to the service.
                string stringData = this.CreateData(operation, data);

                agentId.ProcessId = processId;
                agentId.ThreadId = threadId;
                agentId.StringData = stringData;
                agentId.Operation = operation;
                agentId.AgentUniqueId = agentUniqueId;
                agentId.Name = name;
                agentId.InstanceId = instanceId;
                agentId.ApplicationPath = path;
                agentId.ApplicationType = appType;
                agentId.IsAPMEnabled = GetAPMEnabled();


                if (this.proxyService != null)
                {
                    // The full payload is logged only in the agent's protected debug mode, which
                    // is separate from the ordinary debug log level.
                    if (agent != null && (agent.ConfigManager.GetCurrentConfig<IAgentConfig>() as IAgentConfig).ProtectedDebugMode) AgentLogger.Instance.Log.DebugFormat("stringData: {0}", agentId.StringData);
                    ServiceResult serviceResult = this.proxyService.SendAgentId(agentId);
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                    {
                        AgentLogger.Instance.Log.DebugFormat("Response after send.. {0}", serviceResult.ResultData);
                    }
                    // SendResponse parses only the reply text, and the instance id is taken from
                    // the service result.
                    response = this.ResponseManager.SendResponse(serviceResult.ResultData);
                    response.InstanceId = serviceResult.InstanceId;
                    // The refresh happens only for the data operation, only on success and only
                    // with an agent. In multi-monitor mode it needs a non-empty instance id and
                    // uses the name#type key with both general and transaction-specific updates.
                    // Without multi-monitor support it uses the bare application name and applies
                    // only the general update, and multi-monitor mode with an empty instance id
                    // skips the refresh.
                    if (response.Result && agentId.Operation == "data" && agent != null)
                    {
                        if (this.multiMonitorSupport && !string.IsNullOrEmpty(agent.InstanceId))
                        {
                            ServiceResult checkResponse = this.proxyService.CheckConfiguration(GetApplicationFullName(agentId.Name, agentId.ApplicationType));
                            this.UpdateConfiguration(this.ResponseManager.UpdateConfiguration(checkResponse.ResultData), agent);
                            this.UpdateTransactionSpecificConfiguration(this.ResponseManager.UpdateTransactionSpecificConfiguration(checkResponse.ResultData), agent);
                            if (AgentLogger.Instance.Log.IsDebugEnabled)
                            {
                                AgentLogger.Instance.Log.DebugFormat("response : {0}", serviceResult.ResultData);
                            }
                            // On-demand profiling is read from the data upload's reply, not from
                            // the configuration reply fetched just above.
                            this.CheckOnDemandThreadProfiling(serviceResult.ResultData, agent);
                        }
                        if (!this.multiMonitorSupport)
                        {

                            ServiceResult checkResponse = this.proxyService.CheckConfiguration(agent.ApplicationName);
                            this.UpdateConfiguration(this.ResponseManager.UpdateConfiguration(checkResponse.ResultData), agent);
                        }
                    }
                    // Runs after every call that reached the service, whatever the result.
                    // Failures are logged here so they leave the response code unchanged.
                    try
                    {
                        var multiplierMap = agent.PerformanceMonitorService.GetConfigMultiplierMap();
                        agent.ConfigManager.UpdateMultiplier(multiplierMap);
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.CriticalError(e.ToString());
                    }
                }
            }
            catch (System.TimeoutException)
            {
                // Timeouts and unexpected errors map to NotConnected, while WCF communication
                // failures map to Exception. TimeoutException does not derive from
                // CommunicationException, so these two handlers never compete.
                AgentLogger.Instance.Log.CriticalError("Time out exception in Connect");
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Logs the innermost message up to two levels deep. When the inner exception has
                // an inner exception of its own, that second-level message is shown instead.
                AgentLogger.Instance.Log.ErrorFormat("Error in sending data to Agent - {0}. Inner exception {1}, Exception {2}", ex.Message, ex.InnerException == null ? "null" :
                    ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message, ex.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ex.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.Exception);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error in sending data to Agent - {0}. Inner exception {1}, Exception {2}", ex.Message, ex.InnerException == null ? "null" :
                     ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message, ex.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ex.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            finally
            {

            }
            // The elapsed time covers the whole send, including any configuration and multiplier
            // refresh.
            DateTime difference = DateTime.Now;
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Time taken in IPC send: {0}", (difference - time).TotalMilliseconds);
            return new CommunicationStatus(response, null);
        }

        private void ResponseManager_ConfigUpdated(object sender, ConfigUpdateEventArgs e)
        {
            //Nothing to do 
        }

        /// <summary>
        /// Sends under the data operation with no agent, so the identity fields keep their defaults
        /// and the post-send configuration refresh does not run.
        /// </summary>
        public override ICommunicationStatus Send(object data)
        {
            return Send("data", data, null);
        }

        /// <summary>
        /// Joins the name and the enum's integer value with a hash. For example, Shop with a type
        /// whose value is 2 gives Shop#2.
        /// </summary>
        private string GetApplicationFullName(string agentName, ApplicationType applicationType)
        {
            return string.Format("{0}#{1}", agentName, Convert.ToInt32(applicationType));
        }


        public override void Stop(object param)
        {
            try
            {
                // Only the reference is dropped. Afterwards IsServiceCreated is false and sends
                // skip the service call until Connect runs again.
                this.proxyService = null;
                if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("Stopping communication with service..!!");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while stopping agent in IPC.. {0}", ex.Message);
            }
        }

        /// <summary>
        /// A missing "calterio.enabled" setting converts to false. The default of true survives
        /// only when the value cannot be parsed as a boolean.
        /// </summary>
        private bool GetAPMEnabled()
        {
            bool isAPMEnabled = true;
            try
            {
                // Called once for every identifier built in Connect and in each send method.
                isAPMEnabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("calterio.enabled"));
            }
            catch { }

            return isAPMEnabled;
        }

        /// <summary>
        /// Applies a parsed configuration map to the agent's config manager. A null map is logged
        /// at info level, and an empty map changes nothing and logs nothing. An exception during
        /// the update is logged and swallowed, and whatever steps already ran stay applied.
        /// </summary>
        public void UpdateConfiguration(Hashtable dictionary, IAgent agent)
        {
            if (dictionary != null)
            {
                if (dictionary.Count > 0)
                {
                    try
                    {
                        // The previous filter strings are captured before UpdateConfiguration
                        // replaces the current config. Read afterwards, the current config would
                        // already hold the new values and no change could be detected.
                        string prevFilters = agent.ConfigManager.GetCurrentConfig<IAgentConfig>().TransactionSkipListening;
                        string prevExceptionFilters = agent.ConfigManager.GetCurrentConfig<IAgentConfig>().ExceptionsIgnoreList;
                        if (agent.ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode) AgentLogger.Instance.Log.DebugFormat("HashTable: {0}", JSONAdaptor.JSONFormatter.Instance.ToJSON(dictionary));
                        agent.ConfigManager.UpdateConfiguration(dictionary);
                        // The log level is recomputed from the previous and current configs that
                        // the manager holds after the update.
                        AgentLogger.Instance.UpdateLogLevel(agent.ConfigManager.GetPrevConfig<IAgentConfig>(), agent.ConfigManager.GetCurrentConfig<IAgentConfig>());
                        // URL and exception filters are rebuilt only when their strings differ
                        // from the captured ones, so an unchanged skip list leaves the existing
                        // filters untouched.
                        this.UpdateUrlFilter(prevFilters, agent.ConfigManager.GetCurrentConfig<IAgentConfig>().TransactionSkipListening, agent.AgentManager);
                        this.UpdateExceptionFilter(prevExceptionFilters, agent.ConfigManager.GetCurrentConfig<IAgentConfig>().ExceptionsIgnoreList, agent.AgentManager);
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception while updating agent configuration.. {0} - inner exception {1}, st: {2}", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "null", ex.StackTrace);
                    }
                }
            }
            else
            {
                AgentLogger.Instance.Log.Info("No Agent Config to update.");
            }
        }

        /// <summary>
        /// Passes the transaction-specific map straight to the config manager, with the same null,
        /// empty and failure handling as UpdateConfiguration.
        /// </summary>
        private void UpdateTransactionSpecificConfiguration(Hashtable dictionary, IAgent agent)
        {
            if (dictionary != null)
            {
                if (dictionary.Count > 0)
                {
                    try
                    {
                        agent.ConfigManager.UpdateTransactionSpecificConfigFromService(dictionary);
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception while updating agent configuration.. {0} - inner exception {1}, st: {2}", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "null", ex.StackTrace);
                    }
                }
            }
            else
            {
                AgentLogger.Instance.Log.Info("No TransactionSpecificConfig to update.");
            }
        }

        /// <summary>
        /// Starts on-demand thread profiling when the reply parses to a JSON object with a
        /// thread.profile.duration entry. The value is multiplied by 60 before use, so 5 becomes
        /// 300. A reply that is not an object, lacks the key or holds a non-numeric value starts
        /// nothing, and any exception, including one from the profiling service, is swallowed.
        /// </summary>
        private void CheckOnDemandThreadProfiling(string responseData, IAgent agent)
        {
            try
            {
                object jsonObject = JSONAdaptor.JSONFormatter.Instance.ToObject(responseData);
                Hashtable table = jsonObject as Hashtable;
                if (table != null)
                {
                    if (table["thread.profile.duration"] != null)
                    {
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("duration : {0}", table["thread.profile.duration"]);
                        int duration = Convert.ToInt32(table["thread.profile.duration"]);
                        const int convertToSeconds = 60;
                        int internal_duration = duration * convertToSeconds;
                        agent.ThreadProfilingService.StartOnDemandProfiling(internal_duration);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates the filter collection if there is a change.
        /// </summary>
        /// <param name="prevFilters">filters previous</param>
        /// <param name="currentFilters">filters current</param>
        /// <param name="agentManager">agent manager</param>
        private void UpdateUrlFilter(string prevFilters, string currentFilters, DotNetAgent.BasicTypes.Managers.IAgentManager agentManager)
        {
            // Without an agent manager there is nothing to reinitialize.
            if (agentManager == null) return;
            // This is a plain string comparison, so any textual difference, including reordering
            // or whitespace, triggers a rebuild.
            if (prevFilters != currentFilters)
            {
                try
                {
                    agentManager.ReInitializeFilters(currentFilters);
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Filters modified. New filters: {0}", currentFilters);
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while updateing filters. {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st. {0}", e.StackTrace.ToString());
                }
            }
        }
        /// <summary>
        /// Rebuilds the exception ignore filters when the ignore-list string changed, logging any
        /// failure with its stack trace.
        /// </summary>
        private void UpdateExceptionFilter(string prevFilters, string currentFilters, DotNetAgent.BasicTypes.Managers.IAgentManager agentManager)
        {
            if (prevFilters != currentFilters)
            {
                try
                {
                    agentManager.ReInitializeExceptionFilters(currentFilters);

                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while updating Exception filters. {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st. {0}", e.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Gives information about the connection.
        /// </summary>
        /// <param name="applicationName">application name</param>
        /// <param name="param">param</param>
        public override object GetConnectionInfo(string applicationName, object param)
        {
            // This protocol provides no connection info and returns null for any arguments.
            return null;
        }

        /// <summary>
        /// Sends thread profile data through SendThreadData with the same identifier layout as
        /// Send. The reply is only logged, so a successful call returns a status with a null
        /// response code, and only the exception handlers fill one in.
        /// </summary>
        public override ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo)
        {
            IResponseCode response = null;
            DateTime time = DateTime.Now;
            AgentIdentifier agentId = new AgentIdentifier();

            try
            {
                int threadId = -1, processId = -1;
                Guid agentUniqueId = Guid.Empty;
                string name = string.Empty, instanceId = string.Empty, path = string.Empty;
                ApplicationType appType = ApplicationType.DOTNET;
                IAgent agent = additionalInfo as IAgent;


                if (agent != null)
                {
                    processId = agent.ProcessId;
                    threadId = agent.ThreadId;
                    agentUniqueId = agent.AgentUniqueId;
                    name = agent.ApplicationName;
                    instanceId = agent.InstanceId;
                    path = agent.ApplicationPath;
                    appType = agent.ApplicationType;
                }
                string stringData = this.CreateData(operation, data);

                agentId.ProcessId = processId;
                agentId.ThreadId = threadId;
                agentId.StringData = stringData;
                agentId.Operation = operation;
                agentId.AgentUniqueId = agentUniqueId;
                agentId.Name = name;
                agentId.InstanceId = instanceId;
                agentId.ApplicationPath = path;
                agentId.ApplicationType = appType;
                agentId.IsAPMEnabled = GetAPMEnabled();

                if (this.proxyService != null)
                {
                    ServiceResult serviceResult = this.proxyService.SendThreadData(agentId);
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                    {
                        AgentLogger.Instance.Log.DebugFormat("Response after send.. {0}", serviceResult.ResultData);
                    }
                }
            }
            catch (System.TimeoutException)
            {
                AgentLogger.Instance.Log.CriticalError("Time out exception in Connect");
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error in sending thread data to Agent - {0}. Inner exception {1}, Exception {2}", ex.Message, ex.InnerException == null ? "null" :
                    ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message, ex.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ex.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.Exception);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error in sending thread data to Agent - {0}. Inner exception {1}, Exception {2}", ex.Message, ex.InnerException == null ? "null" :
                     ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message, ex.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ex.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            finally
            {

            }
            DateTime difference = DateTime.Now;
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Time taken in IPC send thread data: {0}", (difference - time).TotalMilliseconds);
            return new CommunicationStatus(response, null);
        }

        /// <summary>
        /// Reports a single exception under the data operation. Only an IException payload is sent.
        /// Any other data returns with nothing sent and a null response code, as does a successful
        /// send, because the reply is only logged.
        /// </summary>
        public override ICommunicationStatus SendException(object data, object additionalInfo)
        {
            IResponseCode response = null;
            DateTime time = DateTime.Now;
            AgentIdentifier agentId = new AgentIdentifier();

            try
            {
                int threadId = -1, processId = -1;
                Guid agentUniqueId = Guid.Empty;
                string name = string.Empty, instanceId = string.Empty, path = string.Empty;
                IAgent agent = additionalInfo as IAgent;
                ApplicationType appType = ApplicationType.DOTNET;

                if (agent != null)
                {
                    processId = agent.ProcessId;
                    threadId = agent.ThreadId;
                    agentUniqueId = agent.AgentUniqueId;
                    name = agent.ApplicationName;
                    instanceId = agent.InstanceId;
                    path = agent.ApplicationPath;
                    appType = agent.ApplicationType;
                }

                IException ex_data = data as IException;
                if (ex_data != null)
                {
                    Dictionary<string, object> adex_dict = new Dictionary<string, object>();
                    // The exception map holds the stack trace entries, the current managed thread
                    // id, the exception type and the message under short keys.
                    adex_dict["err_st"] = new List<object>(ex_data.StackTraceModel.GetJsonMap());
                    // This is the thread running this method, which can differ from the agent's
                    // ThreadId placed in the identifier.
                    adex_dict["thread_id"] = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    adex_dict["err_clz"] = ex_data.ExceptionType;
                    adex_dict["str"] = ex_data.Message;
                    // The payload is a three-element JSON array: the last reported time, the
                    // current millisecond value from the base protocol, then the exception map.
                    long lrt = LastReportedTime;
                    string payLoad = JSONAdaptor.JSONFormatter.Instance.ToJSON(new List<object> { lrt, CurrMilliSeconds, adex_dict });
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("payLoad:  {0}", payLoad);
                    agentId.ProcessId = processId;
                    agentId.ThreadId = threadId;
                    agentId.StringData = payLoad;
                    // The exception travels under the data operation, but unlike Send this path
                    // performs no configuration refresh afterwards.
                    agentId.Operation = "data";
                    agentId.AgentUniqueId = agentUniqueId;
                    agentId.Name = name;
                    agentId.InstanceId = instanceId;
                    agentId.ApplicationPath = path;
                    agentId.IsAPMEnabled = GetAPMEnabled();
                    agentId.ApplicationType = appType;

                    if (this.proxyService != null)
                    {
                        ServiceResult serviceResult = this.proxyService.SendException(agentId);
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                        {
                            AgentLogger.Instance.Log.DebugFormat("Response after send.. {0}", serviceResult.ResultData);
                        }
                    }
                }
            }
            catch (System.TimeoutException)
            {
                AgentLogger.Instance.Log.Error("Time out exception in Connect");
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error in sending thread data to Agent - {0}. Inner exception {1}, Exception {2}", ex.Message, ex.InnerException == null ? "null" :
                    ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message, ex.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ex.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.Exception);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error in sending thread data to Agent - {0}. Inner exception {1}, Exception {2}", ex.Message, ex.InnerException == null ? "null" :
                     ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message, ex.GetType().ToString());
                AgentLogger.Instance.Log.ErrorFormat("StackTrace: {0}", ex.StackTrace.ToString());
                response = this.ResponseManager.GetResponseCode(ResponseCodeType.NotConnected);
            }
            finally
            {

            }
            DateTime difference = DateTime.Now;
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Time taken in IPC send thread data: {0}", (difference - time).TotalMilliseconds);
            return new CommunicationStatus(response, null);
        }

        public override void SendAgentConfig(object data, object additionalInfo)
        {
        }
    }
}
