/*
 * Interprets replies from the HTTP collector channel, which arrive as Hashtables parsed from JSON,
 * and turns them into IResponseCode values. ConnectionResponse and SendResponse both unwrap the
 * "data" map and hand it to ProcessResponseCode. ProcessResponseCode updates the agent instance
 * info held by the protocol (managed flag and monitor status, persisted with SaveAgentInfo),
 * merges configuration maps and raises ConfigUpdated, UpdateAvailable or UpdateCancelled, and
 * applies a new license key. ConnectionResponse also records the instance id and app id from the
 * reply. The IExceptionResponseManager methods map failed requests to NotConnected or Exception
 * codes.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Net;
using System.Collections;
using System.Linq;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes;
namespace DotNetAgent.Communication.Response
{
    public class HttpResponseManager : ResponseManager, IExceptionResponseManager
    {
        /// <summary>
        /// Set with an `as` cast, so it is null when the protocol passed in is not an
        /// IHttpCommunicationProtocol; every method that reads AgentInstanceInfo or ConfigManager
        /// relies on the protocol being that type.
        /// </summary>
        private IHttpCommunicationProtocol httpProtocol;

        public HttpResponseManager(ICommunicationProtocol protocol)
            : base(protocol)
        {
            httpProtocol=protocol as IHttpCommunicationProtocol;
        }
        /// <summary>
        /// These three events are raised only from ProcessResponseCode, and only when they have
        /// subscribers.
        /// </summary>
        public override event EventHandler<UpdateEventArgs> UpdateCancelled;
        public override event EventHandler<UpdateEventArgs> UpdateAvailable;
        
        public override event EventHandler<ConfigUpdateEventArgs> ConfigUpdated;

        /// <summary>
        /// Null gives NotConnected, a non-Hashtable reply logs a warning and gives Normal, and an
        /// empty map gives Normal. Otherwise "data" is processed only when "result" converts to
        /// true. For example, {"result": false} returns Normal with nothing applied. If the
        /// conversion throws, the code becomes Exception and result stays false, so the data is
        /// skipped.
        /// </summary>
        public override IResponseCode ConnectionResponse(object responseObj)
        {
            if (responseObj == null)
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is null.");
                return GetResponseCode(ResponseCodeType.NotConnected);
            }
            bool result = false;
            IResponseCode resCode = GetResponseCode(ResponseCodeType.Normal);

            Hashtable data = responseObj as Hashtable;
            if (data != null)
            {
                // An empty map keeps the Normal default here, whereas SendResponse returns Empty
                // for the same input.
                if(data.Count<=0)
                {
                    return resCode;
                }
                try
                {
                    if (data.ContainsKey("result"))
                    {
                        result = Convert.ToBoolean(data["result"]);
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while parsing result : {0} ", ex.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st : {0} ", ex.StackTrace.ToString());                    
                    resCode = GetResponseCode(ResponseCodeType.Exception);
                }
                if (result)
                {
                    // A missing or non-map "data" entry gives null; ProcessResponseCode then works
                    // on an empty table, and the instance and app id helpers return empty strings.
                    Hashtable dataDict = data["data"] as Hashtable;
                    IResponseCode respCode= ProcessResponseCode(dataDict);
                    // Null means the data had no usable "response-code", so the Normal default is
                    // kept.
                    if (respCode != null)
                        resCode = respCode;
                    
                    // InstanceId is always overwritten, with an empty string when no instance-info
                    // came back, while AppId is only set when non-empty.
                    string instanceId = ProcessInstanceInfo(dataDict);
                    if(resCode != null)
                       resCode.InstanceId = instanceId;
                    string appId = ProcessAppId(dataDict);
                    if(resCode != null && !string.IsNullOrEmpty(appId))
                        resCode.AppId = appId;
                }
            }
            else
            {
                if (AgentLogger.Instance.Log.IsWarnEnabled)
                    AgentLogger.Instance.Log.WarnFormat("No data in response {0}",responseObj.ToString());
            }
            
            
            return resCode;
        }
        
        /// <summary>
        /// Reads "instanceid" from the "instance-info" map, stores it on the shared instance info,
        /// marks the agent managed with MonitorStatus 0, and persists it. If the value is not a
        /// string, the cast throws before assignment, so the error is logged and an empty string is
        /// returned. A failure inside SaveAgentInfo still returns the id already read.
        /// </summary>
        private string ProcessInstanceInfo(Hashtable dataDict)
        {

            string instanceId=string.Empty;
            //Create instance info.
                Hashtable instInfo = dataDict != null ? dataDict["instance-info"] as Hashtable : null;
                if (instInfo != null)
                {
                    try
                    {
                        instanceId = (string)instInfo["instanceid"];
                        httpProtocol.AgentInstanceInfo.InstanceId = instanceId;
                        httpProtocol.AgentInstanceInfo.IsInstanceManaged = true;
                        httpProtocol.AgentInstanceInfo.MonitorStatus = 0;
                        httpProtocol.AgentInstanceInfo.SaveAgentInfo();
                        if (AgentLogger.Instance.Log.IsInfoEnabled)
                            AgentLogger.Instance.Log.Info("Instance info successfully created.");
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception when reading instance info. {0}", ex.Message);
                    }
                }
            
            return instanceId;
        }

        /// <summary>
        /// Returns empty when the key is absent, and null when the value is not a string, because
        /// of the `as` cast.
        /// </summary>
        private string ProcessAppId(Hashtable dataDict)
        {
            string appId = string.Empty;
            try
            {
                if (dataDict != null && dataDict.ContainsKey("app.id"))
                    appId = dataDict["app.id"] as string;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception when reading app_id. {0}", ex.Message);
            }
            return appId;
        }

        [Obsolete("Not used. Exists for compatibility")]
        private bool ProcessCollectorInfo(Hashtable dataDict)
        {
            bool collectorInfo=false;
            //Create collector config.
            Hashtable collInfo = dataDict["collector-info"] as Hashtable;
            if (collInfo != null)
            {
                try
                {
                    // Only the presence of the "collector-info" map is checked; the values cloned
                    // into the protocol come from the current agent config.
                    ICollectorInfo colInfo = httpProtocol.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo;
                    httpProtocol.CollectorInfo = colInfo.Clone() as ICollectorInfo;
                    if (AgentLogger.Instance.Log.IsInfoEnabled)
                        AgentLogger.Instance.Log.Info("CollectorInfo created.");
                    collectorInfo = true;

                }
                catch (Exception ex)
                {
                    collectorInfo = false;
                    AgentLogger.Instance.Log.ErrorFormat("Exception while processing collector info {0}", ex.Message);
                }
            }
            return collectorInfo;
        }


        /// <summary>
        /// Null gives NotConnected, an empty map gives Empty, and a reply that is not a Hashtable
        /// gives Normal without any processing. Exceptions are logged and the code chosen so far is
        /// returned.
        /// </summary>
        public override IResponseCode SendResponse(object responseObj)
        {
            if (responseObj == null)
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is null in SendResponse.");
                return GetResponseCode(ResponseCodeType.NotConnected);
            }
            IResponseCode resCode = GetResponseCode(ResponseCodeType.Normal);

            Hashtable data = responseObj as Hashtable;
            if (data != null)
            {
                if (data.Count == 0) 
                {
                    return GetResponseCode(ResponseCodeType.Empty);
                }
            }
            try
            {
                if (data != null)
                {
                    object val = null;
                    if (data.ContainsKey("data"))
                    {
                        val = data["data"];
                    }
                    Hashtable dataDict = val as Hashtable;
                    // Without "response-code", ProcessResponseCode returns null, so Empty is the
                    // final result. Configuration, update and license keys in the same map are
                    // still processed.
                    if (!dataDict.ContainsKey("response-code"))
                    {
                        resCode = GetResponseCode(ResponseCodeType.Empty);
                    }
                    IResponseCode respCode = ProcessResponseCode(dataDict);
                    if (respCode != null)
                        resCode = respCode;
                }
            }
            catch (Exception ex)
            {
             AgentLogger.Instance.Log.ErrorFormat("Exception while parsing response, {0}", ex.Message);
             AgentLogger.Instance.Log.ErrorFormat("ST:, {0}", ex.StackTrace.ToString());
            }
            return resCode;
        }

        /// <summary>
        /// Steps run in this order: the response-code state change, the configuration merge, update
        /// events, then the license key. Returns null when there is no "response-code" or
        /// GetResponseCode finds no match. An exception in any step is logged, the later steps are
        /// skipped, and any code already found is returned.
        /// </summary>
        private IResponseCode ProcessResponseCode(Hashtable dataDict)
        {
            IResponseCode resCode = null;
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("data dict : {0}",dataDict!=null?dataDict.Count:-1);
                // Substituting an empty table lets the later ContainsKey calls run. With no keys,
                // the method raises no events and returns null.
                if (dataDict == null)
                    dataDict = new Hashtable();
                if (dataDict.ContainsKey("response-code"))
                {
                    // Convert.ToInt32 accepts the numeric or string forms a JSON parser may
                    // produce; a non-numeric value throws into the outer catch.
                    resCode = GetResponseCode(Convert.ToInt32(dataDict["response-code"]));
                    if (resCode != null)
                    {
                        // UnManageAgent, AgentDelete, AgentInvalid and both license codes unmanage
                        // a managed agent. ManageAgent re-manages an unmanaged one. When the
                        // managed state already matches, these codes change nothing, including
                        // MonitorStatus.
                        if (resCode.CodeType == ResponseCodeType.UnManageAgent)
                        {
                            if (httpProtocol.AgentInstanceInfo.IsInstanceManaged)
                            {
                                //Set Agent as UnManaged.
                                SetUnmanaged(httpProtocol.AgentInstanceInfo,resCode.Code);
                            }
                        }
                        else if (resCode.CodeType == ResponseCodeType.AgentDelete || resCode.CodeType == ResponseCodeType.AgentInvalid)
                        {
                            if (httpProtocol.AgentInstanceInfo.IsInstanceManaged)
                            {
                                //Set Agent as UnManaged.
                                SetUnmanaged(httpProtocol.AgentInstanceInfo, resCode.Code);
                            }
                        }
                        else if (resCode.CodeType == ResponseCodeType.LicenseExpired || resCode.CodeType == ResponseCodeType.LicenseInstancesExceeded)
                        {
                            if (httpProtocol.AgentInstanceInfo.IsInstanceManaged)
                            {
                                //Set Agent as UnManaged.
                                SetUnmanaged(httpProtocol.AgentInstanceInfo, resCode.Code);
                            }
                        }
                        else if (resCode.CodeType == ResponseCodeType.ManageAgent)
                        {
                            if (!httpProtocol.AgentInstanceInfo.IsInstanceManaged)
                            {
                                httpProtocol.AgentInstanceInfo.MonitorStatus = resCode.Code;
                                httpProtocol.AgentInstanceInfo.IsInstanceManaged = true;
                                httpProtocol.AgentInstanceInfo.SaveAgentInfo();
                            }
                        }
                        else if (httpProtocol.AgentInstanceInfo.MonitorStatus != resCode.Code)
                        {
                            httpProtocol.AgentInstanceInfo.MonitorStatus = resCode.Code;
                            httpProtocol.AgentInstanceInfo.SaveAgentInfo();
                        }
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.DebugFormat("Response code type {0}, Response code {1}, Response Message {2}", resCode.CodeType.ToString(), resCode.Code.ToString(), resCode.Message);
                    }

                }

                // Builds one map for ConfigUpdated. custom_config_info is the base,
                // agent_specific_info entries overwrite it key by key, and
                // transaction_specific_config is stored whole under its own key. For example,
                // custom {a:1, b:2} plus agent {b:3} gives {a:1, b:3}.
                Hashtable customConfInfo = null;
                long modifiedTime = 0;
                bool autoUpgradeDisabled = false;
                if (dataDict.ContainsKey("custom_config_info"))
                {
                    customConfInfo = dataDict["custom_config_info"] as Hashtable;
                    if (customConfInfo != null)
                    {
                        modifiedTime = customConfInfo["last.modified.time"] != null ? Convert.ToInt64(customConfInfo["last.modified.time"]) : 0;
                        // The flag is the inverse of "autoupgrade.enabled" and is false when that
                        // key is absent. For example, "autoupgrade.enabled": false sets it to true
                        // and leads to the UpdateCancelled branch.
                        autoUpgradeDisabled = customConfInfo["autoupgrade.enabled"] != null ? !Convert.ToBoolean(customConfInfo["autoupgrade.enabled"]) : false;
                    }
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("Collecting configuration from custom_config_info map.");
                }
                if (dataDict.ContainsKey("agent_specific_info"))
                    {
                        Hashtable agentSpecificInfo = dataDict["agent_specific_info"] as Hashtable;
                        // The base map may be absent or not a Hashtable, so a new map is created
                        // to receive the agent-specific entries.
                        if (customConfInfo == null)
                            customConfInfo = new Hashtable();
                        foreach (object key in agentSpecificInfo.Keys)
                        {
                            customConfInfo[key] = agentSpecificInfo[key];
                        }
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.DebugFormat("Collecting configuration from agent_specific_info map.");
                    }
                if(dataDict.ContainsKey("transaction_specific_config"))
                {
                    if(customConfInfo==null)
                        customConfInfo=new Hashtable();
                    customConfInfo["transaction_specific_config"]=dataDict["transaction_specific_config"];
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("Collecting configuration from transaction_specific_config map.");
                    
                }
                // ConfigUpdated is raised at most once per call, with the merged map, and only
                // when at least one of the three sources was present.
                if (customConfInfo != null)
                {
                    if (ConfigUpdated != null)
                    {
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.DebugFormat("Updating configuration from agent_specific_info map.");
                        ConfigUpdated(this, new ConfigUpdateEventArgs(customConfInfo));
                    }
                }

                // An available update takes precedence: when "agent_update_available" or
                // "enable_iis_agent" is present, UpdateCancelled is not raised even if auto
                // upgrade is disabled. Both events receive the whole data map.
                if (dataDict.ContainsKey("agent_update_available") || dataDict.ContainsKey("enable_iis_agent"))
                {
                    if (AgentLogger.Instance.Log.IsInfoEnabled)
                        AgentLogger.Instance.Log.Info(".NET Agent Update is available ");
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.Debug(JSONAdaptor.JSONFormatter.Instance.ToJSON(dataDict));

                    if (UpdateAvailable != null)
                    {
                        UpdateAvailable(this, new UpdateEventArgs(dataDict));
                    }
                }
                else if (dataDict.ContainsKey("agent_update_cancelled") | autoUpgradeDisabled)
                {
                    if (autoUpgradeDisabled)
                        AgentLogger.Instance.Log.Warn(".NET Agent Auto Update is disabled.");
                    else
                        AgentLogger.Instance.Log.Warn(".NET Agent Update cancelled.");
                    if (UpdateCancelled != null)
                        UpdateCancelled(this, new UpdateEventArgs(dataDict));
                }

                if (dataDict.ContainsKey("new.license.key"))
                {
                    try
                    {
                        string newLicenseKey = dataDict["new.license.key"].ToString();
                        if (!string.IsNullOrEmpty(newLicenseKey))
                        {
                            // Only the first 12 characters reach the log, followed by a fixed run
                            // of asterisks. Keys of 12 characters or fewer are logged as asterisks
                            // only. For example, a 20-character key appears as its first 12
                            // characters plus the asterisks.
                            string loggedLicenseKey = newLicenseKey.Length > 12 ? newLicenseKey.Substring(0, 12) + "***********" : "***********";
                            AgentLogger.Instance.Log.DebugFormat("New license key {0} received.",loggedLicenseKey);
                            // The inner catch keeps a failure here from being reported as a
                            // response-code parsing error.
                            httpProtocol.ConfigManager.GetCurrentConfig<IAgentConfig>().ChangeLicenseKey(newLicenseKey);
                        }
                        else
                            AgentLogger.Instance.Log.Warn("New license key is empty.");
                    }
                    catch(Exception ex)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parsing response code : {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st : {0}", ex.StackTrace.ToString());
            }

            return resCode;
        }


        /// <summary>
        /// Stores the server's code as MonitorStatus, clears the managed flag and persists both
        /// together.
        /// </summary>
        private void SetUnmanaged(IAgentInstanceInfo agentInstanceInfo,int responseCode)
        {
            agentInstanceInfo.MonitorStatus = responseCode;
            agentInstanceInfo.IsInstanceManaged = false;
            agentInstanceInfo.SaveAgentInfo();
        }

        /// <summary>
        /// The HTTP channel receives configuration inside the reply maps through ConfigUpdated, so
        /// the string-based update methods return null.
        /// </summary>
        public override Hashtable UpdateConfiguration(string response)
        {
            return null;
        }

        public override Hashtable UpdateTransactionSpecificConfiguration(string response)
        {
            return null;
        }

        #region IExceptionResponseManager Members

        /// <summary>
        /// Parses the failed request's body as JSON. If data.exception exists, the result is an
        /// Exception code whose Message is that value re-serialized to JSON; otherwise it is
        /// NotConnected. If parsing throws, the error is logged and whatever code was chosen by
        /// then is returned, null when the failure came before the choice.
        /// </summary>
        public IResponseCode CheckWebExceptionResponse(AgentWebException ex)
        {
            IResponseCode resCode = null;
            try
            {
                Hashtable data = JSONAdaptor.JSONFormatter.Instance.ToObject(ex.Response) as Hashtable;
                bool result = data != null && data.ContainsKey("result") ? Convert.ToBoolean(data["result"]) : false;
                Hashtable dataDict = data != null && data.ContainsKey("data") ? data["data"] as Hashtable : null;
                resCode = dataDict != null && dataDict.ContainsKey("exception") ? GetResponseCode(ResponseCodeType.Exception) : null;
                if (resCode != null)
                {
                    resCode.Message = JSONAdaptor.JSONFormatter.Instance.ToJSON(dataDict["exception"]);
                }
                else
                {
                    resCode = GetResponseCode(ResponseCodeType.NotConnected);
                    if (AgentLogger.Instance.Log.IsInfoEnabled)
                        AgentLogger.Instance.Log.InfoFormat("Response object not found while parsing WebException. Setting status as NotConnected");
                }
            }
            catch (Exception inEx)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while parsing server exception. {0}-{1}", inEx.Message, ex.Response);
            }
            return resCode;
        }

        /// <summary>
        /// Every HTTP status maps to NotConnected, carrying the exception's message.
        /// </summary>
        public IResponseCode CheckStatusCodeException(StatusCodeException ex)
        {
            HttpStatusCode statusCode = ex.HttpStatusCode;
            IResponseCode resCode = GetResponseCode(ResponseCodeType.NotConnected);
            resCode.Message=ex.Message;
            return resCode;
        }

        /// <summary>
        /// A missing connection maps to NotConnected, carrying the exception's message.
        /// </summary>
        public IResponseCode CheckNoConnection(NoConnectionException ex)
        {
            IResponseCode resCode=GetResponseCode(ResponseCodeType.NotConnected);
            resCode.Message=ex.Message;
            return resCode;
        }

        #endregion
    }
}
