/*
 * Starts an MvcRequestTracker when an MVC action runs, after renaming the current transaction to a
 * "/controller/action" form. Every InvokeTracker overload builds a JointPointSignature and
 * converges on InvokeTrackerPrivate, which needs an existing transaction. MvcNamingHelper extracts
 * controller and action names in one of two ways: from System.Web route data on the current
 * handler, or by reflection from an invoker's _actionDescriptor. GetMvcFormattedUrl then joins
 * them into a path.
 */
using System;
using System.Security;
using System.ServiceModel;
using System.Security.Permissions;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers.http;
using DotNetAgent.BasicTypes; 
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Transactions;
using System.Web;
using System.Reflection;
using System.Collections.Generic;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.Instrumenter.Factories.Web
{    
    [SecuritySafeCritical]
    public class MvcExecuteTrackerFactory
    {
        /// <summary>
        /// Forwards with param2 set to null, so the signature's argument array is { param1, null }.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param1, object methodName, object context)
        {   
            return InvokeTracker(thisObj, param1, null, methodName, context);
        }
        
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            // Returns null without touching the transaction when the agent is disabled; the
            // signature gets no extra arguments.
            if (!Agent.Instance.IsAgentEnabled)
                return null;

            IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString());
            return InvokeTrackerPrivate(jointPointSignature);
        }

        /// <summary>
        /// param3 is not forwarded; only param1 and param2 reach the signature.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param1, object param2, object param3, object methodName, object context)
        {
            return InvokeTracker(thisObj, param1, param2, methodName, context);
        }

        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param1, object param2, object methodName, object context)
        {
            if (!Agent.Instance.IsAgentEnabled)
                return null;

            // param1 and param2 are stored in the signature as its argument array.
            IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString(), new object[] { param1, param2 });
            return InvokeTrackerPrivate(jointPointSignature);
        }
             
        /// <summary>
        /// The naming step and the exporter connection both happen before DropTransaction, so the
        /// drop decision is made after the transaction carries its MVC name. Exceptions are logged,
        /// and the tracker built so far, if any, is returned.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTrackerPrivate(IJointPointSignature jointPointSignature)
        {
            ITracker tracker = null;

            try
            {
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;
                
                string controller       = string.Empty;
                string action           = string.Empty;

                // This uses the HttpContext-based overload, which reads route data from the
                // current handler, not the thisObj-based one.
                MvcNamingHelper.GetControllerAction(out controller, out action);

                // With controller "Home" and action "Index", the empty virtual path becomes "/"
                // and the result is "/Home/Index".
                string mvcFormattedUrl = MvcNamingHelper.GetMvcFormattedUrl(string.Empty, controller, action);

                AgentLogger.Instance.Log.Debug("Setting MVC Controller action as transaction name.");
                bool retVal = false;
                // The transaction is renamed only when an action was found, so a failed lookup
                // leaves the Framework-priority URL name in place.
                if (!string.IsNullOrEmpty(action))
                    retVal = transaction.SetTransactionName(mvcFormattedUrl, TransactionType.Web, TransactionNamePriority.MVC);

                // In exporter mode, connect info is sent only when the transaction reports it is
                // not yet connected.
                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                {
                    ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                }

                transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                if (transaction.TransactionMetaData.IsDropped)
                    return null;
                
                tracker = new MvcRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder(jointPointSignature));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            return tracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            FinishTrackerFactory.FinishTracker(tracker, methodName);
        }
    }

    public static class MvcNamingHelper
    {
        /// <summary>
        /// ASP.NET Core: reads the names from the invoker's action descriptor (thisObj), by reflection.
        /// </summary>
        public static void GetControllerAction(object thisObj, out string controller, out string action)
        {
            object descriptor = thisObj == null ? null : thisObj.GetType().GetField("_actionDescriptor", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(thisObj);
            controller = Convert.ToString(descriptor?.GetType().GetProperty("ControllerName")?.GetValue(descriptor, null));
            action = Convert.ToString(descriptor?.GetType().GetProperty("ActionName")?.GetValue(descriptor, null));
        }

        /// <summary>
        /// Walks CurrentHandler, then RequestContext, then RouteData, then Values by reflection.
        /// Each step checks that the property exists, so handlers without these properties leave
        /// both names empty. A null HttpContext.Current, a missing route key or a null value
        /// throws, and the error is caught and logged. Controller is assigned before action, so if
        /// only "action" is missing, controller keeps its value and action stays empty.
        /// </summary>
        public static void GetControllerAction(out string controller, out string action)
        {
            controller = string.Empty ;
            action = string.Empty;
            
            try
            {
                object requestContextObj    = null;
                object routeDataObj         = null;

                if (HttpContext.Current.CurrentHandler.GetType().GetProperty("RequestContext", BindingFlags.Instance | BindingFlags.Public) != null)
                    requestContextObj = HttpContext.Current.CurrentHandler.GetType().GetProperty("RequestContext", BindingFlags.Instance | BindingFlags.Public).GetValue(HttpContext.Current.CurrentHandler, null);

                if (requestContextObj != null)
                {
                    if (requestContextObj.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public) != null)
                        routeDataObj = requestContextObj.GetType().GetProperty("RouteData", BindingFlags.Instance | BindingFlags.Public).GetValue(requestContextObj, null);
                }

                if (routeDataObj != null)
                {
                    if (routeDataObj.GetType().GetProperty("Values", BindingFlags.Instance | BindingFlags.Public) != null)
                    {
                        // Values is used only if it implements IDictionary<string, object>; any
                        // other type gives null and the names stay empty.
                        IDictionary<string, object> valDictionary = routeDataObj.GetType().GetProperty("Values", BindingFlags.Instance | BindingFlags.Public).GetValue(routeDataObj, null) as IDictionary<string, object>;

                        if (valDictionary != null)
                        {
                            controller = valDictionary["controller"].ToString();
                            action = valDictionary["action"].ToString();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while create Url for MVC. {0}", e.Message);
            }
        }

        /// <summary>
        /// Adds a trailing slash to virtualPath, then appends "controller/action", or just the
        /// action when controller is empty. For example, ("", "", "Index") gives "/Index". A null
        /// virtualPath throws, which is logged, and an empty string is returned.
        /// </summary>
        public static string GetMvcFormattedUrl(string virtualPath, string controller, string action)
        {
            try
            {
                if(!virtualPath.EndsWith("/"))
                    virtualPath += "/";
                
                var requestUrl = (!string.IsNullOrEmpty(controller))
                                    ? virtualPath + controller + "/" + action
                                    : virtualPath + action;

                return requestUrl;
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in GetRequestUrl: {0}", e.Message);
            }

            return string.Empty;
        }
    }
}
