/*
 * Tracks a web service request by taking its URL from the intercepted object's Application
 * property rather than the method arguments, and names the call after the target service method.
 * CreateHttpRequest feeds that path into the inherited SetHttpRequest, so the current ASP.NET
 * request still wins when one exists. GetFormattedMethodName replaces the inherited format
 * entirely, dropping the response code, external URL and action tags.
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
    public class HandleRequestWebServiceTracker : WebServiceTracker
    {
        public HandleRequestWebServiceTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }

        /// <summary>
        /// Reads the public Application property of Signature.ThisObject by reflection and builds
        /// the request from its context's URL path, with an empty method and query string. Each
        /// missing link is logged and leaves HttpRequest unchanged.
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
                    PropertyInfo requestUrlPropertyInfo = thisObject.GetType().GetProperty("Application");
                    if (requestUrlPropertyInfo != null)
                    {
                        object application = requestUrlPropertyInfo.GetGetMethod().Invoke(thisObject, null);
                        if (application != null)
                        {
                            // A value that is not an HttpApplication is passed over without a log
                            // entry, and no request is built.
                            HttpApplication httpApp = application as HttpApplication;
                            if (httpApp != null)
                            {
                                Uri requestUrl = httpApp.Context.Request.Url;
                                if (requestUrl != null)
                                {
                                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Request url {0}, {1}", requestUrl.AbsoluteUri, requestUrl.AbsolutePath);
                                    // Only the path part is passed on, so host and query string of
                                    // the full URL are dropped here.
                                    SetHttpRequest(requestUrl.AbsolutePath, string.Empty, string.Empty);
                                }
                                else
                                {
                                    AgentLogger.Instance.Log.Error("requestUrl is null. HttpRequest not created.");
                                } // end if
                            } // end if
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Error("httpapplication is null. HttpRequest not created.");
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
        /// The response code, external URL and action are not included here, unlike the base
        /// format.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            return GetMethodName();
        }

        /// <summary>
        /// Uses the signature name, except for the WCF synchronous method invoker, where the
        /// invoker's public Method property gives the real service method. Example: declaring type
        /// "Shop.OrderService" with method "Place" gives "Shop.OrderService.Place()"; with no
        /// declaring type the result is ".Place()".
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private string GetMethodName()
        {
            string name = Signature.MethodName;
            try
            {
                object thisObject = Signature.ThisObject;
                // The compare is on the lowercased name, so only the exact invoker method, in any
                // casing, takes the reflection path.
                if (thisObject != null && name.ToLower() == "system.servicemodel.dispatcher.syncmethodinvoker.invoke")
                {
                    object methodObject = null;

                    if (thisObject.GetType().GetProperty("Method", BindingFlags.Instance | BindingFlags.Public|BindingFlags.GetProperty) != null) 
                        methodObject = thisObject.GetType().GetProperty("Method", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty).GetValue(thisObject, null);
                    
                    MethodInfo methodInfo = methodObject as MethodInfo;
                    if (methodInfo != null)
                    {
                        name = methodInfo.DeclaringType?.ToString() + "." + methodInfo.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }

            // On an exception the signature name is kept; the result always ends in "()".
            return string.Format("{0}()", name);
        }
    }
} //END OF NAMESPACE - DotNetAgent.Trackers.http.webservice
