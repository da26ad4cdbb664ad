/*
 * Carries distributed-trace context across HTTP hops in both directions. On outbound calls,
 * SetRequestHeader writes the agent's cropped license key into the X-SITE24X7-ID header and
 * SetOriginRequestHeader adds the origin JSON. On inbound requests, the SetDTDataInResponse
 * overloads compare the caller's X-SITE24X7-ID value with that same key through
 * IsTrustedSite24x7Id, and on an exact match write the start time, transaction name and instance
 * id as JSON into the X_SITE24X7_DT_DATA response header. When the outbound call returns, the
 * GetAdditionaldata overloads parse that header back into a DistributedTraceData through
 * GetDistributedData. Each public method catches and logs its own exceptions, and the instance id
 * is cached in a static field shared by all responses.
 */
#region Using directives


using System;
using System.Collections.Generic;
using System.Net;
using AgentLogger = WelreRel.DotNetAgent.Logging.AgentLogger;

using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.AdditionalData;

using JSONAdaptor;
using System.Web;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security;
#endregion

namespace DotNetAgent.Trackers.DistributedTracing
{
    /// <summary>
    /// Handles distributed tracing header injection and extraction for HTTP requests.
    /// 
    /// Outbound requests carry the X-SITE24X7-ID header and, when path analysis is enabled,
    /// the X-Site24x7-Origin header (JSON with "flow" and "async").
    ///
    /// Responses to trusted callers carry the X-SITE24X7-DT-DATA header
    /// (JSON with "s_time", "t_name" and "instance_id"), which is read back
    /// from outbound call responses as distributed trace data.
    /// </summary>
    [SecuritySafeCritical]
    public class DtHeaderHandler
    {
        /// <summary>
        /// The inbound checks read the header under this constant, but SetRequestHeader writes the
        /// same name as a literal, so the two must stay equal for a match to happen.
        /// </summary>
        private const string X_SITE24X7_ID = "X-SITE24X7-ID";
        private const string X_SITE24X7_DT_DATA = "X-SITE24X7-DT-DATA";
        /// <summary>
        /// Epoch used to turn a transaction start time into s_time milliseconds; a start time 2.25
        /// seconds after baseTime yields 2250. The subtraction ignores DateTime.Kind, so start
        /// times must come from the same clock as this value.
        /// </summary>
        private static readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        //Unique identifier of this appinstance
        private static string instanceId;

		/// <summary>
		/// Adds the X-Site24x7-Origin header to an outbound HttpWebRequest or HttpRequestMessage;
		/// any other object type is silently ignored. Nothing is written when path analysis is
		/// disabled, when either argument is null, or when the agent has no AppId.
		/// </summary>
		[SecuritySafeCritical]
        public static void SetOriginRequestHeader(object httpWebRequest, ITransaction transaction)
        {	
            try
            {
                // The config is checked first, so with path analysis off no JSON is built.
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().PathAnalysisEnabled)
                    return;

                if (httpWebRequest == null || transaction == null)
                    return;

                if (string.IsNullOrEmpty(Agent.Instance.AppId))
                    return;

                // flow carries the transaction's outbound origin flow and async carries
                // IsRootTrackerFinished; the dictionary is serialized once and reused for
                // whichever request type matches.
                var origin = JSONAdaptor.JSONFormatter.Instance.ToJSON(
                        new Dictionary<string, object>
                        {
                            ["flow"] = transaction.TransactionMetaData.OutboundOriginFlow,
                            ["async"] = transaction.IsRootTrackerFinished
                        }).ToString();

                // The two type tests run independently, but an object matches at most one of them
                // because the two request types are unrelated.
                if (httpWebRequest is HttpWebRequest webRequest)
                {
                    webRequest.Headers.Add("X-Site24x7-Origin", origin);
                }

                if (httpWebRequest is HttpRequestMessage requestMessage)
                {
                    requestMessage.Headers.Add("X-Site24x7-Origin", origin);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
        }
		
        /// <summary>
        /// Injects X-SITE24X7-ID header into the outgoing HTTP request
        /// so the receiving agent can identify this as a trusted agent request.
        /// </summary>
        [SecuritySafeCritical]
        public static void SetRequestHeader(object httpWebRequest)
        {
            try
            {
                // A null request, or an object that is neither request type, leaves the call
                // without a header and logs nothing.
                if (httpWebRequest != null)
                {
                    if (httpWebRequest is HttpWebRequest webRequest)
                    {
                        // The value is the cropped license key, and the receiving side accepts the
                        // request only on exact equality in IsTrustedSite24x7Id, so both agents
                        // must hold the same key for DT data to come back.
                        webRequest.Headers.Add("X-SITE24X7-ID", Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey);
                        AgentLogger.Instance.Log.Debug("DT Data added in web request header.");
                    }
                    if (httpWebRequest is HttpRequestMessage requestMessage)
                    {
                        requestMessage.Headers.Add("X-SITE24X7-ID", Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey);
                        AgentLogger.Instance.Log.Debug("DT Data added in web request header.");
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
        }

        /// <summary>
        /// Reads the DT data header from an HttpResponseMessage (HttpClient outbound calls).
        /// </summary>
        [SecuritySafeCritical]
        public static IAdditionalData GetAdditionaldata(HttpResponseMessage reponseObj)
        {
            // Stays null when the response is null, has no DT header, carries an empty value, or
            // fails to parse, so callers must handle null.
            IAdditionalData additionaldata = null;
            try
            {
                if (reponseObj != null)
                {
                    if (reponseObj.Headers.Contains(X_SITE24X7_DT_DATA))
                    {
                        string dtJsonData = null;
                        // Only the first value is used when the header was sent more than once.
                        if (reponseObj.Headers.TryGetValues(X_SITE24X7_DT_DATA, out var values))
                            dtJsonData = values.FirstOrDefault();
                        // GetDistributedData has no try block of its own, so a malformed payload
                        // throws here; the catch below logs it and the result stays null.
                        additionaldata = GetDistributedData(dtJsonData);
                    }
                    else
                    {
                        AgentLogger.Instance.Log.DebugFormat("DT data not received..");
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            return additionaldata;
        }

        /// <summary>
        /// Reads the DT data header from an HttpWebResponse (legacy .NET outbound calls).
        /// </summary>
		[SecuritySafeCritical]
        public static IAdditionalData GetAdditionaldata(HttpWebResponse reponseObj)
        {
            IAdditionalData additionaldata = null;
            try
            {
                if (reponseObj != null)
                {
                    // WebHeaderCollection's indexer returns null for an absent header, which is
                    // the only case routed to the debug message.
                    if(reponseObj.Headers[X_SITE24X7_DT_DATA]!=null)
                    {
                        string dtJsonData = reponseObj.Headers[X_SITE24X7_DT_DATA].ToString();
                        additionaldata = GetDistributedData(dtJsonData);
                    }
                    else
                    {
                        AgentLogger.Instance.Log.DebugFormat("DT data not received..");
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            return additionaldata;
        }

        /// <summary>
        /// Parses the s_time, t_name and instance_id JSON written by SetResponseHeader or
        /// SetDTDataInResponse back into a DistributedTraceData. It returns null for null or empty
        /// input, or when the JSON does not deserialize to a Hashtable.
        /// </summary>
        [SecuritySafeCritical]
        private static DistributedTraceData GetDistributedData(string dtJsonData)
        {
            DistributedTraceData distributedTraceData = null;
            if (!string.IsNullOrEmpty(dtJsonData))
            {
                AgentLogger.Instance.Log.DebugFormat("DT data received : {0}", dtJsonData);
                if (JSONFormatter.Instance.ToObject(dtJsonData) is System.Collections.Hashtable ioDTHData)
                {
                    // Convert.ToInt64 turns a missing s_time (null) into 0, but a missing t_name
                    // or instance_id makes ToString throw NullReferenceException, which reaches
                    // the caller's catch.
                    long startTime = Convert.ToInt64(ioDTHData["s_time"]);
                    string txnId = ioDTHData["t_name"].ToString();
                    // This local shadows the static instanceId field, so the remote agent's id
                    // never overwrites this agent's cached id.
                    string instanceId = ioDTHData["instance_id"].ToString();
                    distributedTraceData = new DistributedTraceData(instanceId, txnId, startTime);
                }
            }
            return distributedTraceData; 
        }
        
        /// <summary>
        /// Sets the DT data Info on response header.
        /// </summary>
		[SecuritySafeCritical]
        public static void SetResponseHeader(HttpResponse httpResponse, string requestUrl, DateTime startTime)
        {
            try
            {
                // Used for System.Web responses; Headers.Add appends, so calling this twice for
                // the same response produces two values under the header.
                if (httpResponse != null)
                {
                    Dictionary<string, object> dtData = new Dictionary<string, object>();
                    // s_time is whole milliseconds since baseTime; the cast truncates, so 1500.9
                    // ms becomes 1500.
                    dtData.Add("s_time", (long)(startTime - baseTime).TotalMilliseconds);
                    dtData.Add("t_name", requestUrl);
                    // GetInstanceId can return null when the info-file lookup fails; the key is
                    // written anyway.
                    dtData.Add("instance_id", GetInstanceId());

                    var dtDtring = JSONAdaptor.JSONFormatter.Instance.ToJSON(dtData).ToString();
                    httpResponse.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                    AgentLogger.Instance.Log.Debug("DT Data added in current response.");
                }
            }
            catch (Exception ex)
            {
                // Header writes can throw, for example once headers have been sent; the exception
                // is logged and the response itself goes on.
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
        }

        /// <summary>
        /// Writes DT data to the ASP.NET response only when the caller sent this account's
        /// X-SITE24X7-ID. Any context that is not an HttpContext (System.Web or ASP.NET Core) is
        /// ignored.
        /// </summary>
        public static void SetDTDataInResponse(ITransaction transaction, object context)
        {
            try
            {
                // On the System.Web path, trust is decided first through CheckForTrustedAccount,
                // and a null transaction then skips the write silently.
                if (context is HttpContext httpContext)
                {
                    if (httpContext.Request != null)
                    {
                        if (CheckForTrustedAccount(httpContext.Request))
                        {
                            AgentLogger.Instance.Log.Debug("Setting DT Data for trusted acccount.");
                            if (transaction != null)
                            {
                                // t_name uses the prefixed transaction name, which
                                // GetDistributedData reads back as the transaction id on the
                                // calling side.
                                SetResponseHeader(httpContext.Response, transaction.TransactionMetaData.TransactionName.PrefixedTransactionName, transaction.TransactionMetaData.StartTime);
                            }
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Debug("No DT Data in Request header.");
                        }
                    }
                }
                else if (context is Microsoft.AspNetCore.Http.HttpContext coreContext && transaction != null
                    && IsTrustedSite24x7Id(coreContext.Request.Headers[X_SITE24X7_ID], Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey))
                {
                    // On the ASP.NET Core path, indexer assignment replaces any existing DT header
                    // instead of appending, and nothing is logged for an unmatched caller. The
                    // StringValues header converts to a string, so an absent header becomes null
                    // and is rejected, while repeated headers arrive comma-joined and fail the
                    // equality test.
                    coreContext.Response.Headers[X_SITE24X7_DT_DATA] = JSONAdaptor.JSONFormatter.Instance.ToJSON(new Dictionary<string, object>
                    {
                        { "s_time", (long)(transaction.TransactionMetaData.StartTime - baseTime).TotalMilliseconds },
                        { "t_name", transaction.TransactionMetaData.TransactionName.PrefixedTransactionName },
                        { "instance_id", GetInstanceId() },
                    }).ToString();
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
        }

        /// <summary>
        /// Sets DT response header in WCF OperationContext's HTTP response properties.
        /// WCF services have no httpContext, so this reads trust from the current
        /// OperationContext and appends the DT data header if the caller is trusted.
        /// </summary>
        public static void SetDTDataInResponse(ITransaction transaction, OperationContext operationContext)
        {
            try
            {
                // The method returns quietly unless there is a request message carrying an
                // HttpRequestMessageProperty, so non-HTTP bindings never get the header.
                if (operationContext == null || operationContext.RequestContext == null)
                    return;

                var requestMessage = operationContext.RequestContext.RequestMessage;
                if (requestMessage == null)
                    return;

                object httpRequestObj;
                if (requestMessage.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestObj))
                {
                    var httpRequestProp = httpRequestObj as HttpRequestMessageProperty;
                    if (httpRequestProp != null)
                    {
                        string xSite24x7Id = httpRequestProp.Headers[X_SITE24X7_ID];
                        // Only presence is logged, so the key value itself never reaches the log.
                        AgentLogger.Instance.Log.Debug("X_SITE24X7_ID from HTTP header: " + (string.IsNullOrEmpty(xSite24x7Id) ? "absent" : "present"));

                        var declaredTrustWinner = IsTrustedSite24x7Id(xSite24x7Id, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey);
                        if (declaredTrustWinner)
                        {
                            AgentLogger.Instance.Log.Debug("Setting DT Data for trusted account (OperationContext).");
                            if (transaction != null)
                            {
                                Dictionary<string, object> dtData = new Dictionary<string, object>
                                {
                                    { "s_time", (long)(transaction.TransactionMetaData.StartTime - baseTime).TotalMilliseconds },
                                    { "t_name", transaction.TransactionMetaData.TransactionName.PrefixedTransactionName },
                                    { "instance_id", GetInstanceId() },
                                };
                                // The JSON is built before the SetResponseHeaderWcfEnabled check,
                                // so with that flag off the work is done but nothing is attached.
                                var dtDtring = JSONAdaptor.JSONFormatter.Instance.ToJSON(dtData).ToString();

                                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().SetResponseHeaderWcfEnabled)
                                {
                                    //If OutgoingMessageProperties has already the HttpResponseMessageProperty, need to update existing HttpResponseMessageProperty
                                    object httpResponseObjProp;
                                    // Outgoing properties are read from OperationContext.Current,
                                    // not from the operationContext argument. An existing
                                    // HttpResponseMessageProperty is extended so headers the
                                    // service already set are kept; otherwise a new one is added.
                                    if (OperationContext.Current.OutgoingMessageProperties.TryGetValue(HttpResponseMessageProperty.Name, out httpResponseObjProp))
                                    {
                                        var httpResponseProp = httpResponseObjProp as HttpResponseMessageProperty;
                                        // If the stored entry is not an
                                        // HttpResponseMessageProperty, the as-cast yields null and
                                        // no header is written.
                                        httpResponseProp?.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                                    }
                                    else
                                    {
                                        var httpResponseProp = new HttpResponseMessageProperty();
                                        httpResponseProp.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                                        OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, httpResponseProp);
                                    }
                                }
                            }
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Debug("No DT Data in OperationContext (untrusted account).");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in SetDTDataInResponse(OperationContext): {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Sets DT response header for a WCF RequestContext. The header goes to the
        /// current OperationContext's outgoing message properties when available,
        /// otherwise to the request message properties.
        /// </summary>
        public static void SetDTDataInResponse(ITransaction transaction, RequestContext requestContext)
        {
            try
            {
                // Same trust check and payload as the OperationContext overload; only the place
                // where the header is attached differs.
                if (requestContext == null || requestContext.RequestMessage == null)
                    return;

                var requestMessage = requestContext.RequestMessage;
                if (requestMessage == null)
                    return;

                object httpRequestObj;
                if (requestMessage.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestObj))
                {
                    var httpRequestProp = httpRequestObj as HttpRequestMessageProperty;
                    if (httpRequestProp != null)
                    {
                        string xSite24x7Id = httpRequestProp.Headers[X_SITE24X7_ID];
                        AgentLogger.Instance.Log.Debug("X_SITE24X7_ID from HTTP header: " + (string.IsNullOrEmpty(xSite24x7Id) ? "absent" : "present"));

                        var declaredTrustWinner = IsTrustedSite24x7Id(xSite24x7Id, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey);
                        if (declaredTrustWinner)
                        {
                            AgentLogger.Instance.Log.Debug("Setting DT Data for trusted account (RequestContext).");
                            if (transaction != null)
                            {
                                Dictionary<string, object> dtData = new Dictionary<string, object>
                                {
                                    { "s_time", (long)(transaction.TransactionMetaData.StartTime - baseTime).TotalMilliseconds },
                                    { "t_name", transaction.TransactionMetaData.TransactionName.PrefixedTransactionName },
                                    { "instance_id", GetInstanceId() },
                                };
                                var dtDtring = JSONAdaptor.JSONFormatter.Instance.ToJSON(dtData).ToString();

                                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().SetResponseHeaderWcfEnabled)
                                {
                                    // With a current OperationContext, the header joins its
                                    // outgoing message properties; without one, it goes into the
                                    // request message's own properties in the branch below.
                                    if (OperationContext.Current != null)
                                    {
                                        object httpResponseObjProp;
                                        if (OperationContext.Current.OutgoingMessageProperties.TryGetValue(HttpResponseMessageProperty.Name, out httpResponseObjProp))
                                        {
                                            var httpResponseProp = httpResponseObjProp as HttpResponseMessageProperty;
                                            httpResponseProp?.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                                        }
                                        else
                                        {
                                            var httpResponseProp = new HttpResponseMessageProperty();
                                            httpResponseProp.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                                            OperationContext.Current.OutgoingMessageProperties.Add(HttpResponseMessageProperty.Name, httpResponseProp);
                                        }
                                    }
                                    else
                                    {
                                        //If the request message already has the HttpResponseMessageProperty, update the existing one
                                        object httpResponseObjProp;
                                        // An existing response property on the request message is
                                        // extended rather than replaced, so values set elsewhere
                                        // survive.
                                        if (requestMessage.Properties.TryGetValue(HttpResponseMessageProperty.Name, out httpResponseObjProp))
                                        {
                                            var httpResponseProp = httpResponseObjProp as HttpResponseMessageProperty;
                                            httpResponseProp?.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                                        }
                                        else
                                        {
                                            var httpResponseProp = new HttpResponseMessageProperty();
                                            httpResponseProp.Headers.Add(X_SITE24X7_DT_DATA, dtDtring);
                                            requestMessage.Properties.Add(HttpResponseMessageProperty.Name, httpResponseProp);
                                        }

                                        AgentLogger.Instance.Log.Debug("Attached DT Data to RequestMessage.Properties (RequestContext fallback).");
                                    }
                                }
                            }
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Debug("No DT Data in RequestContext (untrusted account).");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in SetDTDataInResponse(RequestContext): {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Gets the appInstance Unique identifier.
        /// </summary>
        private static string GetInstanceId()
        {
            try
            {
                // The id is computed once and cached in the static field; a null or empty result
                // is not cached, so the file lookup is retried on the next call.
                if (string.IsNullOrEmpty(instanceId))
                {
                    // The key joins the application name with the numeric application type; for
                    // example, name Shop with type value 2 gives Shop#2.
                    var appKey = $"{Agent.Instance.ApplicationName}#{Convert.ToInt32(Agent.Instance.ApplicationType)}";
                    var infoFilePath = AgentUtility.GetInfoFilePath(appKey);
                    instanceId = AgentUtility.GetInstanceId(infoFilePath);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            // On failure, the field's earlier value is returned, which is null if no lookup has
            // ever succeeded.
            return instanceId;
        }

        /// <summary>
        /// Checks whether the request carries the Site24x7 ID of this account, i.e. comes from a trusted Site24x7 agent.
        /// </summary>
        /// <param name="httpRequest">HttpRequest</param>
		[SecuritySafeCritical]
        public static bool CheckForTrustedAccount(HttpRequest httpRequest)
        {
            // Returns false for a null request, a missing or empty header, a key mismatch, or any
            // exception.
            bool isTrustedAccount = false;
            try
            {
                if (httpRequest != null)
                {
                    var xSite24x7ID = httpRequest.Headers[X_SITE24X7_ID];
                    // A missing header returns false before the config is read.
                    if (xSite24x7ID == null) return false;
                    isTrustedAccount = IsTrustedSite24x7Id(xSite24x7ID, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            return isTrustedAccount;
        }

		/// <summary>
		/// Returns true only when parentId is non-empty and equals childId under ordinal,
		/// case-sensitive comparison. For example, a header value abc against the key ABC is
		/// rejected, and a null key never matches a non-empty header.
		/// </summary>
		[SecuritySafeCritical]
        private static bool IsTrustedSite24x7Id(string parentId, string childId)
        {
            bool isTrusted = false;
            try
            {
                if (string.IsNullOrEmpty(parentId)) return false; //useless to proceed further
                //now check the account matches.
                isTrusted = (parentId == childId);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            return isTrusted;
        }
    }
}
