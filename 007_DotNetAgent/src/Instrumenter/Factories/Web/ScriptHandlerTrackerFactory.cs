/*
 * Starts an HttpRequestTracker for a script-service call. When there is no current transaction, it
 * first creates one and prepares it: web metadata, begin time, URL name, exporter connect-info,
 * drop check and incoming trace id. No handler instance is passed in, so the signature uses the
 * fixed RestHandler type name for both the object and type fields. FinishTracker delegates to
 * FinishTrackerFactory.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.Security;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers.http;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using DotNetAgent.Trackers.ConnectionBuilders;

namespace DotNetAgent.Instrumenter.Factories.Web
{    
    [SecuritySafeCritical]
    public class ScriptHandlerTrackerFactory
    {        
        [SecuritySafeCritical]
        public static object InvokeTracker(object methodName, object componentName)
        {
            ITracker requestTracker = null;
            try
            {
                // The start time is taken before any agent work, but it is applied only when a new
                // transaction is created below.
                DateTime requestBeginTime = DateTime.UtcNow;
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();

                // An existing transaction is reused as is; if it is dropped, no tracker is
                // created.
                if(transaction != null)
                {
                    if(transaction.TransactionMetaData.IsDropped)
                        return null;
                }
                else
                {
                    transaction = TransactionService.GetOrCreateTransaction(true);

                    // Metadata is set up before naming because the name is read from
                    // HttpRequest.RequestUrl, which this call fills.
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    transaction.TransactionMetaData.SetRequestBeginTime(requestBeginTime);
                    transaction.SetTransactionName(transaction.TransactionMetaData.HttpRequest.RequestUrl, TransactionType.Web, TransactionNamePriority.Framework);

                    // In exporter mode, connect info is sent only when the new transaction reports
                    // it is not yet connected, and before the drop check.
                    if (Agent.Instance.ConfigManager.GetCurrentConfig<BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                    {
                        ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                    }

                    transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    if (transaction.TransactionMetaData.IsDropped)
                        return null;

                    // The trace id is read from request headers only for a transaction created
                    // here, and only if it was not dropped.
                    transaction.TransactionMetaData.SetTraceIdFromRequestHeader(HttpContext.Current);
                }

                // methodName and componentName must be non-null, or ToString throws; the exception
                // is logged and null is returned.
                IJointPointSignature jointPointSignature = new JointPointSignature("System.Web.Script.Services.RestHandler", methodName.ToString(), "System.Web.Script.Services.RestHandler", componentName.ToString());
                
                requestTracker = new HttpRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                requestTracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder (jointPointSignature));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }

            return requestTracker;
        }

        [SecuritySafeCritical]        
        public static void FinishTracker(object tracker, object methodName)
        {
            FinishTrackerFactory.FinishTracker(tracker, methodName);
        }
    }
}
