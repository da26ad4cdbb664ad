/*
 * Tracks a synchronous WCF method invocation, using the invoker's method name as the request URL
 * and naming the call as a service call. CreateHttpRequest must run before GetFormattedMethodName
 * to get the service-call form; until HttpRequest is set, the inherited WebServiceTracker name is
 * used.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;


using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Config;

using System.Web;
using DotNetAgent.BasicTypes.Sequences;
using System.Security;

namespace DotNetAgent.Trackers.http.webservice
{
    [System.Security.SecuritySafeCritical]
    public class SyncMethodInvokeWebServiceTracker : WebServiceTracker
    {
        public SyncMethodInvokeWebServiceTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }

        /// <summary>
        /// Reads the public MethodName property of Signature.ThisObject by reflection and builds
        /// the adaptor straight from its text. This skips SetHttpRequest, so the current ASP.NET
        /// request is not consulted, and the method type and query string stay empty.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public override void CreateHttpRequest()
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("In create httprequest {0}. Method args: {1}", GetType().ToString(), Signature.MethodArgs.Count);

                object thisObject = Signature.ThisObject;
                if (thisObject != null)
                {
                    PropertyInfo requestUrlPropertyInfo = thisObject.GetType().GetProperty("MethodName");
                    if (requestUrlPropertyInfo != null)
                    {
                        object requestUrlObject = requestUrlPropertyInfo.GetGetMethod().Invoke(thisObject, null);
                        // A null property value, a missing property or a null ThisObject is logged
                        // and leaves HttpRequest unchanged.
                        if (requestUrlObject != null)
                        {
                            HttpRequest = new HttpRequestAdaptor(requestUrlObject.ToString(), string.Empty, string.Empty);
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Error("methodName is null. HttpRequest not created.");
                        } // end if
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Error("methodName propertyinfo is null");
                    } // end if
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalError("Thisobject is null");
                } // end if
            }  // End Try
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating request for web service.. {0}", exception.Message);
                AgentLogger.Instance.Log.ErrorFormat("ST:.. {0}", exception.StackTrace.ToString());

            } // End catch
            finally
            {
            } // End finally
        }

        /// <summary>
        /// Yields "[Service call] " followed by the adaptor's RequestUrl text and "()". The base
        /// name is computed first but is kept only when HttpRequest is null.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        public override string GetFormattedMethodName()
        {
            string name = base.GetFormattedMethodName();

            if (HttpRequest != null)
            {
                name = "[Service call] " + HttpRequest.RequestUrl + "()";
            }

            return name;
        }
    }
} //END OF NAMESPACE - DotNetAgent.Trackers.http.webservice
