/*
 * Tracks web service calls by deriving a request path and display name from the intercepted
 * method's arguments. CreateHttpRequest scans the arguments for the first live WCF message,
 * remoting call message or request context and records its action header in a field. It then hands
 * the path to SetHttpRequest, which uses the current ASP.NET request instead when one exists.
 * GetFormattedMethodName later reads that same action field, so the action appears only after
 * CreateHttpRequest has run. Subclasses replace CreateHttpRequest or the naming and reuse
 * SetHttpRequest.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;


using System.Runtime.Remoting.Messaging;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Config;

using System.Web;
using System.Security;
using System.Runtime;
using System.ServiceModel;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers.http
{
    [System.Security.SecuritySafeCritical]
    public class WebServiceTracker : HttpRequestTracker, IHttpTracker, ITracker
    {
        public WebServiceTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }
        /// <summary>
        /// Action header value from the message seen by CreateHttpRequest; null until then, and
        /// shown by GetFormattedMethodName when non-empty.
        /// </summary>
        private object action = null;

        [System.Security.SecuritySafeCritical]
        public override void CreateHttpRequest()
        {
            try
            {
                if(AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("In create httprequest. Method args: {0}", Signature.MethodArgs.Count);

                string urlPath = string.Empty;
                string methodType = string.Empty;
                string queryString = string.Empty;

                // Arguments are checked in order, and the loop stops at the first live argument of
                // a recognized type. Collected or unrecognized ones are passed over, leaving the
                // path empty if none match.
                for (int i = 0; i < Signature.MethodArgs.Count; i++)
                {
                    object arg = null;

                    if (Signature.MethodArgs[i].IsAlive)
                        arg = Signature.MethodArgs[i].Target;

                    if (arg != null)
                    {
                        if (arg is Message)
                        {
                            Message message = arg as Message;
                            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("message uri path: {0}", message.Properties.Via.AbsolutePath);
                            // Reading the action header is guarded on its own, so a failure there
                            // still lets the path be taken from the Via address.
                            try
                            {
                                action = message.Headers.Action;
                            }
                            catch (Exception ex) { AgentLogger.Instance.Log.Error("Ex:" + ex.ToString()); }
                            urlPath = message.Properties.Via.AbsolutePath;

                            break;
                        } // Condition ends, Sitecore "EventQueue.QueueEventBase"
                        else if (arg is IMethodCallMessage)
                        {
                            IMethodCallMessage methodCallMessage = arg as IMethodCallMessage;
                            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("uri: {0}, typename: {1}, methodname: {2}", methodCallMessage.Uri, methodCallMessage.TypeName, methodCallMessage.MethodName);
                            string path = methodCallMessage.Uri;
                            // Without a remoting URI the path is built from the type and method:
                            // type name "Shop.Orders, App_Code" with method "Place" gives
                            // "Shop.Orders.Place".
                            if (string.IsNullOrEmpty(path))
                            {
                                path = GetTypeName(methodCallMessage.TypeName);
                                if (!string.IsNullOrEmpty(methodCallMessage.MethodName)) path += "." + methodCallMessage.MethodName;
                            }

                            urlPath = path;
                            break;
                        } // Condition ends, Sitecore "Event.RaiseQueuedEvent"
                        else if (arg is RequestContext)
                        {
                            // A request context wraps the incoming message, so the same action and
                            // Via path are read from its RequestMessage.
                            RequestContext requestContext = arg as RequestContext;
                            Message message = requestContext.RequestMessage;
                            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("message uri path: {0}", message.Properties.Via.AbsolutePath);
                            try
                            {
                                action = message.Headers.Action;
                            }
                            catch (Exception ex) { AgentLogger.Instance.Log.Error("Ex:" + ex.ToString()); }
                            urlPath = message.Properties.Via.AbsolutePath;

                            break;
                        }
                    } // Condition ends
                } // Loop ends

                // Method type and query string are never filled here, so the fallback request
                // carries only the path.
                SetHttpRequest(urlPath, methodType, queryString);
            }
            catch (Exception ex1)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating request for web service.. {0}, st: {1}", ex1.Message, ex1.StackTrace);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Builds HttpRequest from the live ASP.NET request when HttpContext.Current has one,
        /// ignoring the passed values. The urlPath, methodType and queryString arguments are used
        /// only when there is no context.
        /// </summary>
        public void SetHttpRequest(string urlPath, string methodType, string queryString)
        {
            HttpRequest httpRequest = null;
            if (HttpContext.Current != null)
                httpRequest = HttpContext.Current.Request;

            if (httpRequest != null)
            {
                // When appending is enabled, the configured key name and the request's query
                // string are passed to the adaptor as well.
                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().QueryParamAppendEnabled)
                {
                    string paramName = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().QueryParamAppendKey;
                    HttpRequest = new HttpRequestAdaptor(httpRequest.Url, httpRequest.HttpMethod, paramName, httpRequest.QueryString);
                }
                else
                {
                    HttpRequest = new HttpRequestAdaptor(httpRequest.Url, httpRequest.HttpMethod);
                }                
            }
            else
            {
                HttpRequest = new HttpRequestAdaptor(urlPath, methodType, queryString);           
            }

        }

        /// <summary>
        /// Starts from the base name and replaces it with "Type.Method()" from the first live
        /// remoting call argument, then adds the response code, external URL and action header.
        /// Example: "Shop.Orders.Place()[ Response Code : 200][/svc] [ACTION: urn:place]". On an
        /// exception, whatever was built so far is returned, which may be empty.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public override string GetFormattedMethodName()
        {
            StringBuilder builder = new StringBuilder();

            string name = base.GetFormattedMethodName();
            try
            {

                if (Signature != null)
                {
                    for (int i = 0; i < Signature.MethodArgs.Count; i++)
                    {
                        WeakReference arg = Signature.MethodArgs[i];
                        if (arg != null)
                        {
                            if (arg.IsAlive)
                            {
                                IMethodCallMessage host = arg.Target as IMethodCallMessage;

                                if (host != null)
                                {
                                    name = string.Format("{0}.{1}()", GetTypeName(host.TypeName), host.MethodName);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Error("argument is null");
                        }
                    }
                } // Condition ends
                else
                {
                    AgentLogger.Instance.Log.Error("Signature is null.");
                }

                if (!string.IsNullOrEmpty(name))
                    builder.Append(name);

                if (ConnectionInfo != null)
                {
                    if (HttpConnectionInfo.ResponseCode != -1)
                    {
                        builder.AppendFormat("[ Response Code : {0}]", HttpConnectionInfo.ResponseCode);
                    } // Condition hits, is response code available

                    if (!string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl))
                    {
                        builder.AppendFormat("[{0}]", HttpConnectionInfo.ExternalUrl);
                    } // Condition hits, is external url available
                } // Condition hits, is connection info available

                if (action != null && !string.IsNullOrEmpty(action.ToString()))
                {
                    builder.AppendFormat(" [ACTION: {0}]", action);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("exception while creating webservice tracker. {0}", ex.Message);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the part before the first comma, trimmed, or an empty string for empty or null
        /// input; for example, " Shop.Orders , App_Code" gives "Shop.Orders".
        /// </summary>
        private string GetTypeName(string methodCallMsg)
        {
            // typename, assemblyinfo,version, culture, publickeytoken
            // eg: CmsAPI.DataService, App_Code,   Version=0.0.0.0,   Culture=neutral,   PublicKeyToken=null
            string strTypeName = string.Empty;
            try
            {
                string[] values = methodCallMsg.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (values != null)
                {
                    if (values.Length > 0)
                    {
                        strTypeName = values[0].Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("exception in GetTypeName: {0}", ex.Message);
            }
            return strTypeName;
        }
    }
}
