/*
 * Sends agent data to a collector over HTTP or HTTPS by building "/arh/<operation>" URLs with a
 * license-key and instance-id query string, serialising payloads to JSON and handing them to
 * HttpSendData. Initialize must run first so that AgentInstanceInfo exists; Connect then posts a
 * connection payload built from agent, environment and configuration details, while Send,
 * SendAgentConfig and CreateData handle later traffic. Every outgoing request follows the same
 * path: query string, URL builder, optional proxy from the collector info, send, then either a
 * success handler or a dispatch on the exception type to the response manager. Current settings
 * are read from the configuration manager on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Communication.Response;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// Its own state is AgentInstanceInfo, the optional CollectorInfo override and the response
    /// manager. LastReportedTime and CurrMilliSeconds used below are not declared in this class.
    /// </summary>
    public class HttpCommunicationProtocol : CommunicationProtocol, IHttpCommunicationProtocol
    {
        /// <summary>
        /// Path prefix shared by every request URL. The operation name is appended directly, giving
        /// for example "/arh/connect" or "/arh/data".
        /// </summary>
        private const string ARH = "/arh/";

        /// <summary>
        /// Creates the response manager around this instance. The config manager is stored here as
        /// well as passed to the base class.
        /// </summary>
        public HttpCommunicationProtocol(IConfigurationManager configManager) : base(configManager)
        {
            this.ConfigManager = configManager;
            this.ResponseManager = new HttpResponseManager(this);
        }

        public string Protocol
        {
            get
            {
                // When the config does not report the protocol as available, the default is
                // "https". Otherwise HttpsProtocol picks "https" or "http".
                return this.ConfigManager.GetCurrentConfig<IAgentConfig>().IsProtocolAvailable ?
                    (this.ConfigManager.GetCurrentConfig<IAgentConfig>().HttpsProtocol ? "https" : "http") :
                    "https";
            }
        }

        public bool IsHttpsProtocol
        {
            get
            {
                // Mirrors Protocol as a flag: true unless the protocol is available and
                // HttpsProtocol is false. Every send passes this value to HttpSendData.Send.
                return this.ConfigManager.GetCurrentConfig<IAgentConfig>().IsProtocolAvailable ?
                    this.ConfigManager.GetCurrentConfig<IAgentConfig>().HttpsProtocol : true;
            }
        }

        public override IResponseManager ResponseManager { get; protected set; }

        public IConfigurationManager ConfigManager { get; protected set; }

        /// <summary>
        /// Gates GetConnectionQueryString. When it is false, no license key is added and
        /// GetArhQueryString throws.
        /// </summary>
        public bool IsLicenseKeyAvailable
        {
            get
            {
                return ConfigManager.GetCurrentConfig<IAgentConfig>().IsLicenseKeyAvailable;
            }
        }

        /// <summary>
        /// Points AgentInstanceInfo at an info file in the agent directory, starting with an empty
        /// instance id. GetInstanceInfoQueryString refreshes it through UpdateAgentInstanceInfo
        /// before each request, so this must run before Send or SendAgentConfig, which require a
        /// valid instance id.
        /// </summary>
        public override void Initialize(string instanceName)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(AgentUtility.GetDotNetAgentPath()).Append(Path.DirectorySeparatorChar).Append("calterio.net.info");
            this.AgentInstanceInfo = new AgentInstanceInfo(String.Empty, builder.ToString());
        }

        /// <summary>
        /// Posts the connection payload to "/arh/connect" and returns the interpreted response code
        /// together with the raw response object. Failures are logged, not thrown, so the caller
        /// gets a status whose code is null when no handler ran.
        /// </summary>
        public override ICommunicationStatus Connect(object param)
        {
            IResponseCode responseCode = null;
            object responseObject = null;
            // Start time for the duration logged in the finally block below.
            DateTime currTime = DateTime.Now;
            try
            {
                IAgentConfig currAgentConfig = this.ConfigManager.GetCurrentConfig<IAgentConfig>();
                ICollectorInfo collectorInfo = currAgentConfig.CollectorInfo;
                StringBuilder builder = new StringBuilder(ARH).Append("connect");

                try
                {
                    // Connect asks for no instance id, so a first connection can go ahead before
                    // one exists; only a missing license key throws here. Example: key K gives
                    // "/arh/connect?license.key=K".
                    builder.AppendFormat("{0}", GetArhQueryString(requireInstanceInfo: false));
                }
                catch (Exception ex)
                {
                    // The failure is turned into a no-connection response so the returned status
                    // still carries a code. The rethrow skips the send and lands in the outer
                    // catch, which only logs.
                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckNoConnection(
                        new DotNetAgent.BasicTypes.Exceptions.NoConnectionException(false, ex.Message));

                    throw ex;
                }

                // A null builder skips the request entirely and leaves the response code null.
                AgentUrlBuilder agentBuilder = HttpSendData.GetAgentBuilder(builder, this.ConfigManager);

                if (agentBuilder != null)
                {
                    // The application name comes from the agent settings, but GetConnectionInfo
                    // replaces it when param is an IAgent.
                    Object connectionInfo = GetConnectionInfo((ConfigManager.GetCurrentConfig<IAgentConfig>() as IAgentSettingsConfig).ApplicationName, param);
                    Object toSendData = JSONAdaptor.JSONFormatter.Instance.ToJSON(connectionInfo);

                    // The payload is logged only when debug logging and ProtectedDebugMode are
                    // both on.
                    if (AgentLogger.Instance.Log.IsDebugEnabled && this.ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode) AgentLogger.Instance.Log.DebugFormat("Connection data to send: {0}", toSendData.ToString());

                    System.Net.IWebProxy webProxy = null;
                    // A proxy is built only when the collector is marked as behind one; otherwise
                    // null is passed to HttpSendData.Send.
                    if (collectorInfo.IsBehindProxy)
                    {
                        webProxy = HttpSendData.GetWebProxy(collectorInfo.ProxyServerHost, collectorInfo.ProxyServerPort, collectorInfo.ProxyAuthUser, collectorInfo.ProxyAuthPassword, collectorInfo.LicenseKey);
                    }
                    else
                    {
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("IsBehindProxy is false");
                    }

                    try
                    {
                        // Connection payloads are never compressed (last argument false), unlike
                        // data and trace in Send.
                        HttpSendResult httpResult = HttpSendData.Send(agentBuilder, toSendData, IsHttpsProtocol, webProxy, false);

                        if (httpResult.IsSuccess)
                        {
                            responseObject = httpResult.ResponseObject;
                            responseCode = this.ResponseManager.ConnectionResponse(responseObject);
                            // Runs after every successful HTTP reply, whatever code the response
                            // manager returned.
                            UpdateSendConfigFlag(responseCode);
                        }
                        else
                        {
                            // The exception types are tested in order and the first match picks
                            // the handler. An exception of any other type, or none at all, leaves
                            // responseCode null.
                            if (httpResult.HttpSendException != null)
                            {
                                if (httpResult.HttpSendException != null && httpResult.HttpSendException is AgentWebException)
                                {
                                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckWebExceptionResponse((AgentWebException)httpResult.HttpSendException);
                                }
                                else if (httpResult.HttpSendException != null && httpResult.HttpSendException is StatusCodeException)
                                {
                                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckStatusCodeException((StatusCodeException)httpResult.HttpSendException);
                                }
                                else if (httpResult.HttpSendException != null && httpResult.HttpSendException is NoConnectionException)
                                {
                                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckNoConnection((NoConnectionException)httpResult.HttpSendException);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Send errors are caught here so that the timing log in finally still runs
                        // and the method returns normally.
                        AgentLogger.Instance.Log.CriticalErrorFormat("ex: {0}", e.ToString());
                    }
                    finally
                    {
                        DateTime finTime = DateTime.Now;
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Time taken in connect {0}", (finTime - currTime).TotalMilliseconds);
                    }
                }
            }
            catch (Exception e)
            {
                // Also receives the rethrown license-key failure. It is logged at critical level
                // only when fatal logging is enabled, and the method still returns a status.
                if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalErrorFormat("Unable to send to app server from {0} - {1}", this.GetType(), e.Message);
            }
            return new CommunicationStatus(responseCode, responseObject);
        }

        /// <summary>
        /// Sets send.config to false in the update-info file, if that file exists, so the next
        /// GetConnectionInfo sends the hidden config map instead of the full one. The three config
        /// files are removed afterwards even when the write fails, because those calls sit outside
        /// the try.
        /// </summary>
        private void UpdateSendConfigFlag(IResponseCode resCode)
        {
            try
            {
                var updateInfoFilePath = AgentUtility.GetUpdateInfoPath();
                if (File.Exists(updateInfoFilePath))
                {
                    var updatedData = new Dictionary<string, object>();
                    updatedData.Add("send.config", false);
                    PropertyFileWriter w = new PropertyFileWriter(updatedData, updateInfoFilePath);
                    w.ReplaceProperties(updateInfoFilePath, false);
                }

            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Exception at Updating send.config value. {0}", e.Message);
            }
            ConfigManager.RemoveConfigFile<IBackgroundTransactionConfig>();
            ConfigManager.RemoveConfigFile<IUpdaterConfig>();
            ConfigManager.RemoveConfigFile<ISequenceDropperConfig>();
        }

        /// <summary>
        /// Builds the dictionary that Connect serialises. agent_info, environment and
        /// custom_config_info are always present as keys; agent_specific_info appears only when the
        /// chosen config map is non-empty. With a param that is neither an IAgent nor an
        /// IAgentInstanceManager, agent_info is null and the .NET version comes from AgentUtility.
        /// </summary>
        public override object GetConnectionInfo(string applicationName, object param)
        {
            ApplicationType appType = ApplicationType.DOTNET;
            string dotNetVersion = AgentUtility.DotNetVersion;

            IAgent agent = null;

            if (param is IAgent)
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Param is agent");
                agent = param as IAgent;
                applicationName = agent.ApplicationName;
                appType = agent.ApplicationType;
            }

            // Tested separately from the IAgent check, so an object implementing both interfaces
            // supplies the agent fields and then the .NET version from the instance manager.
            if (param is IAgentInstanceManager)
            {
                IAgentInstanceManager agentInstanceManager = param as IAgentInstanceManager;
                appType = agentInstanceManager.ApplicationType;
                dotNetVersion = agentInstanceManager.DotNetVersion;
            }

            Dictionary<string, object> connectionInfo = new Dictionary<string, object>();
            connectionInfo["agent_info"] = GetAgentInfo(agent);
            connectionInfo["environment"] = GetEnvironmentInfo(dotNetVersion);
            connectionInfo["custom_config_info"] = GetConfigurationMap();

            // Defaults to false, so a missing or unreadable update-info file selects the hidden
            // map.
            bool isSendConfigTrue = false;
            try
            {
                string pmFilePath = AgentUtility.GetUpdateInfoPath();
                PropertyFileReader pmReader = PropertyFileReader.ReadFromFile(pmFilePath);
                if ((pmReader as object) != null)
                {
                    isSendConfigTrue = pmReader.GetBooleanProperty("send.config", false);
                }
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Exception in getting send.config key. {0}", e.Message);
            }
            // Example: with send.config true, GetConfigMapToSend always holds last.modified.time
            // and so is always attached. With false, an empty hidden map stays empty and
            // agent_specific_info is left out.
            Hashtable configMap = isSendConfigTrue ? GetConfigMapToSend() : GetHiddenConfigMap();
            if (configMap.Count > 0) connectionInfo["agent_specific_info"] = configMap;

            return connectionInfo;
        }

        /// <summary>
        /// Returns the server config map from the current agent config with last.modified.time set
        /// from the config manager. The key is written into the dictionary the config returns.
        /// </summary>
        private Dictionary<string, object> GetConfigurationMap()
        {

            var configMap = ConfigManager.GetCurrentConfig<IAgentConfig>().ServerConfigMap;
            configMap["last.modified.time"] = Math.Max(ConfigManager.GetLastModifiedTime(), ConfigManager.GetLastModifiedTime());

            return configMap;
        }

        /// <summary>
        /// Adds last.modified.time only when the hidden map already has entries. An empty map
        /// therefore stays empty, and GetConnectionInfo omits agent_specific_info.
        /// </summary>
        private Hashtable GetHiddenConfigMap()
        {
            Hashtable resultMap = ConfigManager.GetHiddenConfigMap();

            if (resultMap.Count > 0) resultMap["last.modified.time"] = ConfigManager.GetLastModifiedTime();

            return resultMap;
        }

        /// <summary>
        /// If send.config is enabled then this method is used to obtain the configuration files and the corresponding properties
        /// </summary>
        /// <returns>hashtable with each file properties avaliable in separate map</returns>
        private Hashtable GetConfigMapToSend()
        {
            Hashtable resultMap = ConfigManager.GetConfigMapToSend();
            // Added unconditionally, so the result is never empty and GetConnectionInfo always
            // attaches it.
            resultMap["last.modified.time"] = ConfigManager.GetLastModifiedTime();
            return resultMap;
        }

        /// <summary>
        /// Collects the host details sent as the environment section. Every key is always present,
        /// with fallbacks where a value can be missing.
        /// </summary>
        private Dictionary<string, object> GetEnvironmentInfo(string dotNetVersion)
        {
            Dictionary<string, object> env = new Dictionary<string, object>();
            MachineInfo mcInfo = new MachineInfo();
            var installPath = AgentUtility.GetAgentInstallPath();
            // Falls back to the home path, and then to "NA" when that is empty too.
            if (string.IsNullOrEmpty(installPath))
            {
                installPath = AgentUtility.GetHomePath();
            }
            env["version"] = ".NET";
            env[".NET version"] = dotNetVersion;
            env["AgentInstallPath"] = string.IsNullOrEmpty(installPath) ? "NA" : installPath;
            env["OS"] = mcInfo.OS;
            env["OSVersion"] = mcInfo.OSVersion;
            env["OSArch"] = mcInfo.OSArch;
            env["UserDomainName"] = mcInfo.UserDomainName;
            env["UserName"] = mcInfo.UserName;

            string mName = null;

            if (string.IsNullOrEmpty(mName)) mName = mcInfo.MachineName;
            env["MachineName"] = mName;

            var ipList = new List<string>();

            // A failure while reading the addresses is swallowed, and IP is sent as an empty list.
            try
            {
                ipList = mcInfo.IPAddressList;
            }
            catch
            {
            }
            env["IP"] = ipList;
            // Heap and tick values are sent as strings, not numbers.
            env["HeapInitial"] = mcInfo.InitialHeap.ToString();
            env["TickCount"] = mcInfo.TickCount.ToString();

            return env;
        }

        /// <summary>
        /// Returns null for a null agent, and GetConnectionInfo stores that as agent_info.
        /// Otherwise the type and name are always set, and each optional agent property is added
        /// only when non-empty, so receivers see a missing key instead of an empty string.
        /// </summary>
        private Dictionary<string, object> GetAgentInfo(IAgent agent)
        {
            if (agent == null) return null;

            Dictionary<string, object> agentInfo = new Dictionary<string, object>();

            agentInfo["application.type"] = agent.ApplicationType.ToString();
            agentInfo["application.name"] = agent.ApplicationName;

            if (!string.IsNullOrEmpty(agent.IISApplicationPath)) agentInfo["iis.application.path"] = agent.IISApplicationPath;
            if (!string.IsNullOrEmpty(agent.IISApplicationPool)) agentInfo["iis.application.pool"] = agent.IISApplicationPool;
            if (!string.IsNullOrEmpty(agent.ServerMonitorKey)) agentInfo["server.monitor.key"] = agent.ServerMonitorKey;
            if (!string.IsNullOrEmpty(agent.IISMonitorKey)) agentInfo["iis.monitor.key"] = agent.IISMonitorKey;
            if (!string.IsNullOrEmpty(agent.ProcessRuleName)) agentInfo["process.monitoring.rule.name"] = agent.ProcessRuleName;
            if (!string.IsNullOrEmpty(agent.ProcessUID)) agentInfo["process.uid"] = agent.ProcessUID;
            if (!String.IsNullOrEmpty(agent.AutoProfilerVersion)) agentInfo["auto.profiler.version"] = agent.AutoProfilerVersion;
            if (!String.IsNullOrEmpty(agent.OperatorVersion)) agentInfo["operator.version"] = agent.OperatorVersion;

            string name, type;
            bool isFromAzureAppService = false;
            bool isFromAutoScaleEnv;

            // One call fills the Azure flag, host type, host name and autoscale flag. The name
            // becomes the hostname key.
            AgentUtility.GetAgentHostTypeAndName(out isFromAzureAppService, out type, out name, out isFromAutoScaleEnv);

            agentInfo["hostname"] = name;

            // A non-empty KUBERNETES_SERVICE_HOST is taken to mean a Kubernetes environment. The
            // pod name then comes from HOSTNAME and the node name from a second environment
            // variable, and each is added only when set.
            bool isKubernetesEnv = !string.IsNullOrEmpty(AgentUtility.ReadFromEnvironmentVariable("KUBERNETES_SERVICE_HOST", ""));

            if (isKubernetesEnv)
            {
                string podname = AgentUtility.ReadFromEnvironmentVariable("HOSTNAME", "");
                if (!string.IsNullOrEmpty(podname)) agentInfo["podname"] = podname;

                string nodeName = AgentUtility.ReadFromEnvironmentVariable("CALTERIO_ENV_NODE_NAME", "");
                if (!string.IsNullOrEmpty(nodeName)) agentInfo["k8s.nodename"] = nodeName;
            }

            string fqdn = AgentUtility.GetFQDNName();
            agentInfo["fqdn"] = fqdn;
            // Both version strings are fixed in code.
            agentInfo["agent.version"] = "7.3";
            agentInfo["agent.version.info"] = "7.3.1";

            int port = ConfigManager.GetCurrentConfig<IAgentConfig>().AgentServerPort;
            agentInfo["port"] = port;

            agentInfo["host.type"] = type;
            // The autoscale flag and cloud.instance.id are added only inside this branch, and the
            // instance id only when the host type is exactly "AWS".
            if (isFromAzureAppService)
            {
                agentInfo["is.autoscale.environment"] = isFromAutoScaleEnv;
                if (type == "AWS") agentInfo["cloud.instance.id"] = name;
            }

            string hostLocation = GetAgentHostLocation();
            if (!string.IsNullOrEmpty(hostLocation)) agentInfo["host.location"] = hostLocation;

            // source.iis is sent only when the update-info file sets it true. Read errors are
            // logged and leave the key out.
            bool sourceIis = false;
            try
            {
                string updateinfoFilePath = AgentUtility.GetUpdateInfoPath();
                PropertyFileReader updateinfoReader = PropertyFileReader.ReadFromFile(updateinfoFilePath);
                if ((updateinfoReader as object) != null)
                {
                    sourceIis = updateinfoReader.GetBooleanProperty("source.iis", false);
                    if (sourceIis)
                        agentInfo["source.iis"] = Convert.ToInt64(sourceIis);
                }

            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Exception in adding source.iis key. {0}", e.Message);
            }

            // Added only when true, so false and absent look the same to the receiver.
            bool hostLicenseApply = GetHostLicenseApply();
            if (hostLicenseApply) agentInfo["hostlicense.apply"] = hostLicenseApply;

            // Always sent as true.
            agentInfo["rum.autoinjection"] = true;


            return agentInfo;
        }

        /// <summary>
        /// Returns an empty string when the service config file is absent or has no host.location,
        /// and GetAgentInfo then omits the key.
        /// </summary>
        private string GetAgentHostLocation()
        {
            string serviceConfigPath = AgentUtility.GetServiceConfigPath();
            string hostLocation = "";

            if (File.Exists(serviceConfigPath))
            {

                PropertyFileReader pr = PropertyFileReader.ReadFromFile(serviceConfigPath);
                hostLocation = pr.GetStringProperty("host.location", "");
            }

            return hostLocation;
        }

        /// <summary>
        /// True only when the config file exists, contains the key and its value reads as true. A
        /// missing key gives false without reading the value.
        /// </summary>
        private bool GetHostLicenseApply()
        {
            string configFilePath = AgentUtility.GetConfigPath();
            bool hostLicenseApply = false;

            if (File.Exists(configFilePath))
            {
                PropertyFileReader pr = PropertyFileReader.ReadFromFile(configFilePath);
                hostLicenseApply = pr.IsKeyAvailable("hostlicense.apply");
                if (hostLicenseApply) hostLicenseApply = pr.GetBooleanProperty("hostlicense.apply", false);
            }

            return hostLicenseApply;
        }

        /// <summary>
        /// Posts a non-empty dictionary as JSON to "/arh/agent_config_update"; any other input,
        /// including null or an empty dictionary, sends nothing. Unlike Connect it needs an
        /// instance id, so without a valid one the query string throws and the outer catch handles
        /// it. Nothing is returned to the caller.
        /// </summary>
        public override void SendAgentConfig(object configData, object additionalInfo)
        {
            try
            {

                IDictionary<string, object> agentConfig = (configData as IDictionary<string, object>);
                if (agentConfig != null && agentConfig.Count > 0)
                {
                    string agentConfigStr = JSONAdaptor.JSONFormatter.Instance.ToJSON(agentConfig);
                    IAgentConfig currAgentConfig = (ConfigManager.GetCurrentConfig<IAgentConfig>());
                    ICollectorInfo collectorInfo = currAgentConfig.CollectorInfo;

                    string operation = "agent_config_update";
                    StringBuilder builder = new StringBuilder(ARH).Append(operation);
                    builder.AppendFormat("{0}", GetArhQueryString());
                    AgentUrlBuilder agentBuilder = HttpSendData.GetAgentBuilder(builder, this.ConfigManager);
                    // Unlike Send, this logs the payload under debug logging alone, without
                    // checking ProtectedDebugMode.
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("The payload sent from {0} for operation {1} is {2}", this.GetType(), "agent_config_update", agentConfigStr);
                    System.Net.IWebProxy webProxy = null;
                    if (collectorInfo.IsBehindProxy)
                    {
                        webProxy = HttpSendData.GetWebProxy(collectorInfo.ProxyServerHost, collectorInfo.ProxyServerPort, collectorInfo.ProxyAuthUser, collectorInfo.ProxyAuthPassword, collectorInfo.LicenseKey);
                    }
                    try
                    {
                        // Sent uncompressed, and the response code from either outcome is
                        // discarded.
                        HttpSendResult httpResult = HttpSendData.Send(agentBuilder, agentConfigStr, IsHttpsProtocol, webProxy, false);
                        if (httpResult.IsSuccess)
                        {
                            Object responseObject = httpResult.ResponseObject;
                            this.ResponseManager.SendResponse(responseObject);
                        }
                        else
                        {
                            if (httpResult.HttpSendException != null)
                            {
                                if (httpResult.HttpSendException != null && httpResult.HttpSendException is AgentWebException)
                                {
                                    (this.ResponseManager as IExceptionResponseManager).CheckWebExceptionResponse((AgentWebException)httpResult.HttpSendException);
                                }
                                else if (httpResult.HttpSendException != null && httpResult.HttpSendException is StatusCodeException)
                                {
                                    (this.ResponseManager as IExceptionResponseManager).CheckStatusCodeException((StatusCodeException)httpResult.HttpSendException);
                                }
                                else if (httpResult.HttpSendException != null && httpResult.HttpSendException is NoConnectionException)
                                {
                                    (this.ResponseManager as IExceptionResponseManager).CheckNoConnection((NoConnectionException)httpResult.HttpSendException);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
                    }
                }
            }
            catch (Exception configUpdate)
            {
                // Errors here are written only when debug logging is enabled.
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while sending configuration. {0}", configUpdate.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}", configUpdate.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// When set, Send takes this collector's proxy settings instead of the config's. Connect
        /// and SendAgentConfig always use the config's collector.
        /// </summary>
        public ICollectorInfo CollectorInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Set by Initialize. Until then it is null, and any call that requires an instance id
        /// throws inside GetArhQueryString.
        /// </summary>
        public IAgentInstanceInfo AgentInstanceInfo
        {
            get;
            protected set;
        }

        /// <summary>
        /// Sends under the "data" operation with no additional info, after logging whether data is
        /// null and what its runtime type is.
        /// </summary>
        public override ICommunicationStatus Send(object data)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Data is {0}", (data != null));
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Data {0}", (data != null ? data.GetType().ToString() : "null"));
            string operation = "data";
            return Send(operation, data, null);
        }

        /// <summary>
        /// Sends data to "/arh/&lt;operation&gt;" and returns the interpreted response code with
        /// the raw response. Both are null when the request is skipped or no handler matched.
        /// </summary>
        public override ICommunicationStatus Send(string operation, object data, object addnInfo)
        {
            object responseObject = null;
            IResponseCode responseCode = null;
            bool canCompress = false;

            try
            {
                IAgentConfig currAgentConfig = this.ConfigManager.GetCurrentConfig<IAgentConfig>();
                // In this method the chosen collector supplies only the proxy settings; the URL
                // comes from GetAgentBuilder and the config manager.
                ICollectorInfo collectorInfo = (this.CollectorInfo != null) ? this.CollectorInfo : currAgentConfig.CollectorInfo;

                StringBuilder builder = new StringBuilder(ARH).Append(operation);
                // Uses the default query-string rules, so a missing license key or instance id
                // throws. The outer catch logs it and an empty status is returned.
                builder.AppendFormat("{0}", GetArhQueryString());

                // Only data and trace can be compressed, and only when the config enables it;
                // every other operation goes uncompressed.
                if (operation == "data" || operation == "trace")
                    canCompress = currAgentConfig.DataCompressionEnabled;

                AgentUrlBuilder agentBuilder = HttpSendData.GetAgentBuilder(builder, this.ConfigManager);

                if (agentBuilder != null)
                {
                    // Captured before CreateData, so the value later stored in LastReportedTime is
                    // the start of this send.
                    long currTime = CurrMilliSeconds;
                    // CreateData stamps non-data payloads with the previous LastReportedTime, so
                    // each payload spans from the start of the prior send to now.
                    String dataToSend = CreateData(operation, data);

                    if (AgentLogger.Instance.Log.IsDebugEnabled && this.ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
                        AgentLogger.Instance.Log.DebugFormat("The payload sent from {0} for operation {1} : {2}", this.GetType(), operation, dataToSend);

                    System.Net.IWebProxy webProxy = null;
                    if (collectorInfo.IsBehindProxy)
                    {
                        webProxy = HttpSendData.GetWebProxy(collectorInfo.ProxyServerHost, collectorInfo.ProxyServerPort, collectorInfo.ProxyAuthUser, collectorInfo.ProxyAuthPassword, collectorInfo.LicenseKey);
                    }

                    try
                    {
                        HttpSendResult httpResult = HttpSendData.Send(agentBuilder, dataToSend, IsHttpsProtocol, webProxy, canCompress);
                        if (httpResult.IsSuccess)
                        {
                            responseObject = httpResult.ResponseObject;
                            responseCode = this.ResponseManager.SendResponse(responseObject);
                        }
                        else
                        {
                            if (httpResult.HttpSendException != null)
                            {
                                // Same dispatch as in Connect: an unmatched exception type leaves
                                // responseCode null.
                                if (httpResult.HttpSendException != null && httpResult.HttpSendException is AgentWebException)
                                {
                                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckWebExceptionResponse((AgentWebException)httpResult.HttpSendException);
                                }
                                else if (httpResult.HttpSendException != null && httpResult.HttpSendException is StatusCodeException)
                                {
                                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckStatusCodeException((StatusCodeException)httpResult.HttpSendException);
                                }
                                else if (httpResult.HttpSendException != null && httpResult.HttpSendException is NoConnectionException)
                                {
                                    responseCode = (this.ResponseManager as IExceptionResponseManager).CheckNoConnection((NoConnectionException)httpResult.HttpSendException);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
                    }
                    
                    // Logged after every attempted send, successful or not, whenever the URL
                    // builder was available.
                    LogRequestSummary(operation, dataToSend, canCompress);

                    // Updated even when the send failed, so the next payload's start time moves
                    // past this one either way.
                    LastReportedTime = currTime;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Unable to send to app server from {0} - {1}", this.GetType(), e.Message);
            }
            finally
            {
                // Memory is logged on every call, including when the request was skipped or threw.
                AgentLogger.Instance.Log.DebugFormat("Total memory after sending from HTTP: {0}", GC.GetTotalMemory(false).ToString());
            }
            return new CommunicationStatus(responseCode, responseObject);
        }

        /// <summary>
        /// Returns the JSON text to post. The "data" operation uses the base serialisation
        /// unchanged; every other operation is parsed back into an object and wrapped as the
        /// three-element array [LastReportedTime, CurrMilliSeconds, payload]. On an exception the
        /// error is logged and the method returns whatever text exists so far, an empty string if
        /// the first step failed.
        /// </summary>
        public override string CreateData(string operation, object data)
        {
            string dataAfterCreateData = String.Empty;
            try
            {
                if (operation == "data")
                {
                    dataAfterCreateData = base.CreateData(operation, data);
                }
                else
                {
                    // Data already given as JSON text (what the agent service forwards for an agent) is reshaped as it is.
                    dataAfterCreateData = data is string ? (string)data : base.CreateData(operation, data);
                    // Parsing the text back into objects lets trace arrays be unwrapped and lets
                    // the whole payload be nested inside the timing array.
                    var obj = JSONAdaptor.JSONFormatter.Instance.ToObject(dataAfterCreateData);
                    // For trace, an incoming array of three or more items is cut down to its third
                    // item, so [100,200,{...}] becomes {...} and is then rewrapped with new times.
                    // Shorter arrays, and arrays for other operations, are kept whole.
                    if (obj is ArrayList)
                    {
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Object data is an arraylist, Count is {0}", (obj as ArrayList).Count.ToString());
                        if (operation == "trace")
                        {
                            if ((obj as ArrayList).Count >= 3)
                            {
                                obj = (obj as ArrayList)[2];
                            }
                        }
                    }
                    // A null parse result becomes an empty list, so the output is still [last,
                    // now, []].
                    if (obj == null)
                    {
                        if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.Warn("Object is null while creating data. Creating empty list");
                        obj = new ArrayList();
                    }
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Object data type in Create data {0}", obj.GetType().ToString());
                    dataAfterCreateData = JSONAdaptor.JSONFormatter.Instance.ToJSON(new List<object> { LastReportedTime, CurrMilliSeconds, obj });
                }

                if (AgentLogger.Instance.Log.IsDebugEnabled && this.ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
                    AgentLogger.Instance.Log.DebugFormat("Data created in {0}, operation {1}, data {2}", this.GetType(), operation, dataAfterCreateData);

                if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("Payload creation successful. ");
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while creating CreateData, {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST: {0}", e.StackTrace);
            }
            return dataAfterCreateData;
        }

        /// <summary>
        /// Only stops the config manager listening, when one is set.
        /// </summary>
        public override void Stop(object param)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("Stopping Http protocol");
            if (this.ConfigManager != null) this.ConfigManager.StopListening();

            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("Stopped Http protocol");
        }

        #region "Private methods"

        /// <summary>
        /// Builds "license.key=&lt;key&gt;" only when the config allows a license key and the
        /// collector has a non-empty one. Otherwise it returns an empty string, which
        /// GetArhQueryString treats as an error. With hideLicenseKey, the collector's other key
        /// property is used in place of LicenseKey.
        /// </summary>
        private string GetConnectionQueryString(bool hideLicenseKey = false)
        {
            string licenseKeyQString = string.Empty;
            var agentConfig = this.ConfigManager.GetCurrentConfig<IAgentConfig>();
            ICollectorInfo collectorInfo = agentConfig.CollectorInfo;
            if (this.IsLicenseKeyAvailable && !string.IsNullOrEmpty(collectorInfo.LicenseKey))
            {
                string licenseKey = collectorInfo.LicenseKey;
                if (hideLicenseKey)
                {
                    licenseKey = collectorInfo.ObfuscatedLicenseKey;
                }
                licenseKeyQString = string.Format("{0}={1}", "license.key", licenseKey);
            }
            return licenseKeyQString;
        }

        /// <summary>
        /// Calls UpdateAgentInstanceInfo on every request and returns "instance_id=&lt;id&gt;" only
        /// when the refreshed info is valid. A null AgentInstanceInfo (before Initialize) or an
        /// invalid one gives an empty string.
        /// </summary>
        private string GetInstanceInfoQueryString()
        {
            string instanceInfoQString = string.Empty;
            if (this.AgentInstanceInfo != null)
            {
                this.AgentInstanceInfo.UpdateAgentInstanceInfo();
                if (this.AgentInstanceInfo.IsValid())
                    instanceInfoQString = string.Format("{0}={1}",
                        "instance_id", this.AgentInstanceInfo.InstanceId);
            }
            return instanceInfoQString;

        }

        private string GetArhQueryString(bool requireInstanceInfo = true, bool hideLicenseKey = false)
        {
            string connectionQString = GetConnectionQueryString(hideLicenseKey);
            if (string.IsNullOrEmpty(connectionQString))
            {
                throw new Exception("License key is missing. Kindly update the license key and try again.");
            }
            string instanceInfoQString = GetInstanceInfoQueryString();

            if (string.IsNullOrEmpty(instanceInfoQString) & requireInstanceInfo)
            {
                throw new Exception("Instance information is missing. Kindly restart the service and check again. ");
            }
            bool isInstanceInfoQStringNotEmpty = !string.IsNullOrEmpty(instanceInfoQString);
            string arhQString = string.Format("?{0}{2}{1}", connectionQString, instanceInfoQString, (isInstanceInfoQStringNotEmpty ? "&" : ""));
            // The query string is logged at info level only for calls made with hideLicenseKey.
            if (AgentLogger.Instance.Log.IsInfoEnabled & hideLicenseKey)
                AgentLogger.Instance.Log.Info("Arh Query string is : " + arhQString);
            return arhQString;
        }

        /// <summary>
        /// Sends nothing over HTTP and always reports a LicenseOk code of 0 with no response
        /// object.
        /// </summary>
        public override ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo)
        {
            return new CommunicationStatus(new ResponseCode(0, "Http: SendThreadProfileData", ResponseCodeType.LicenseOk), null);
        }

        /// <summary>
        /// Like SendThreadProfileData, this returns a fixed LicenseOk status without sending
        /// anything.
        /// </summary>
        public override ICommunicationStatus SendException(object data, object additionalInfo)
        {
            return new CommunicationStatus(new ResponseCode(0, "Http: SendException", ResponseCodeType.LicenseOk), null);
        }

        #endregion

        /// <summary>
        /// Writes one summary line per send at warning level. PayloadSize is the string's Length, 0
        /// for null or empty, and the endpoint shown comes from the config's collector even when
        /// the CollectorInfo property is set.
        /// </summary>
        private void LogRequestSummary(string operation, string dataAfterCreateData, bool canCompress)
        {
            if (AgentLogger.Instance.Log.IsWarnEnabled)
            {
                int payloadSize = string.IsNullOrEmpty(dataAfterCreateData) ? 0 : dataAfterCreateData.Length;
                // Shows "N/A" in place of an id when no valid instance info exists.
                string instanceId = (this.AgentInstanceInfo != null && this.AgentInstanceInfo.IsValid())
                    ? this.AgentInstanceInfo.InstanceId : "N/A";
        
                AgentLogger.Instance.Log.WarnFormat(
                    "HttpSend: Operation={0} | PayloadSize={1} bytes | Compressed={2} | InstanceId={3} | Endpoint={4}:{5}",
                    operation,
                    payloadSize,
                    canCompress,
                    instanceId,
                    this.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.ApmHost,
                    this.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.ApmPort);
            }
        }
    }
}
