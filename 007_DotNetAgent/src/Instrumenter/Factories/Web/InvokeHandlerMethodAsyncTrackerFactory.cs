/*
 * Hook around a handler-method invocation that works on the request's existing transaction rather
 * than creating one. It renames the transaction at MVC priority from the request's virtual path
 * and the action descriptor's DisplayName. When exporter mode is on and the transaction is not yet
 * connected, it sends connect info. It then re-applies the drop rules and returns a
 * PageRequestTracker, or null when there is no transaction, the transaction is dropped or anything
 * throws.
 */
using WelreRel.DotNetAgent.Logging;
using Microsoft.AspNetCore.Http;
using System;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.http;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class InvokeHandlerMethodAsyncTrackerFactory
    {
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            // Returns early only when an agent exists and is disabled.
            if (Agent.Instance != null && !Agent.Instance.IsAgentEnabled) return null;
            ITracker webRequestTracker = null;
            try
            {

                IJointPointSignature joinPointSignature = new JointPointSignature(thisObj, methodName.ToString(),
                    thisObj.GetType().FullName, context.ToString());

                var transaction = TransactionService.GetCurrentTransaction();
                
                if (transaction == null) return null;

                //ControllerName
                String controllerName = string.Empty, actionName = string.Empty;
                MvcNamingHelper.GetControllerAction(thisObj, out controllerName, out actionName);

                // A transaction whose HttpRequest is null throws here and ends in the catch with
                // no tracker.
                String transactionName = GetTransactionName(transaction.TransactionMetaData.HttpRequest.VirtualPath, thisObj);
                
                transaction.SetTransactionName(transactionName, TransactionType.Web, TransactionNamePriority.MVC);

                if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                {
                    DotNetAgent.Util.ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                }

                // Drop rules run again after the rename; TransactionFactory's OnStarting callback
                // rechecks IsDropped, so a drop decided here also stops the distributed tracing
                // headers.
                transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                
                if (transaction.TransactionMetaData.IsDropped) return null;
                webRequestTracker = new PageRequestTracker(transaction as ITransactionTrackerState, joinPointSignature, null);
                webRequestTracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder(joinPointSignature));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }

            return webRequestTracker;
        }

        /// <summary>
        /// Joins the virtual path and the display name with one slash, so "/shop/" and
        /// "/Cart/Index" give "/shop/Cart/Index". Returns empty when thisObj is null or the field
        /// or property is missing, and null when DisplayName itself is null.
        /// </summary>
        public static String GetTransactionName(String virtualPath, object thisObj)
        {
            if (thisObj == null) return string.Empty;
            // Looks up a field named _actionDescriptor of any visibility, instance or static.
            var actionDescriptor = thisObj.GetType().GetField("_actionDescriptor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            if (actionDescriptor != null)
            {
                var descriptorValue = actionDescriptor.GetValue(thisObj);
                if (descriptorValue != null)
                {

                    var actionDisplayName = descriptorValue.GetType().GetProperty("DisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (actionDisplayName != null)
                    {
                        var actionName = actionDisplayName.GetValue(descriptorValue);
                        if (actionName != null)
                        {
                            return virtualPath.TrimEnd('/') + "/" +actionName.ToString().TrimStart('/');
                        }
                        return null;
                    }
                }
            }
            return string.Empty;
        }

        public static void FinishTracker(object tracker, object methodName)
        {
            FinishTrackerFactory.FinishTracker(tracker, methodName);
        }
    }
}
