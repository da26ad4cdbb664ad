/*
 * Builds a channel-handler web-service tracker for an intercepted WCF request-handling call,
 * creating a transaction when the thread has none. It names the transaction from up to three
 * sources in order: HttpContext.Current, then param2 if it is an OperationContext, then param1 if
 * it is a RequestContext. Each later source is tried only while TransactionName is still null.
 * Each successful naming step reads trace headers, may send connect info to the exporter and calls
 * DropTransaction, and the IsDropped check then decides whether a tracker is built. FinishTracker
 * forwards to FinishTrackerFactory without catching exceptions.
 */
using System;
using DotNetAgent.BasicTypes.Sequences;
using System.Web;
using System.ServiceModel;
using DotNetAgent.Trackers;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.BasicTypes;
using System.ServiceModel.Channels;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System.Security;
using DotNetAgent.Trackers.http.webservice;
using DotNetAgent.Trackers.DistributedTracing;

namespace DotNetAgent.Instrumenter.Factories.Web.WebService
{
    [SecuritySafeCritical]
    public class ChannelHandlerWebServiceTrackerFactory
    {
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object param1, Object param2, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                // This UTC time is used only as the begin time of a transaction created below.
                DateTime currentDateTime = DateTime.UtcNow;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    // Only a new transaction is set up from HttpContext and given a begin time. An
                    // existing transaction goes straight to the name checks below.
                    transaction = TransactionService.GetOrCreateTransaction(true);
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    transaction.TransactionMetaData.SetRequestBeginTime(currentDateTime);
                    // Trace ids, DT data, the exporter connect and the drop call run only when
                    // naming succeeds.
                    if (transaction.SetTransactionName(transaction.TransactionMetaData.HttpRequest.RequestUrl, TransactionType.Web, TransactionNamePriority.Framework))
                    {
                        transaction.TransactionMetaData.SetTraceIdFromRequestHeader(HttpContext.Current);
                        // On this path DT data is written to the response before the exporter
                        // connect and the drop decision. The same order holds in the
                        // OperationContext branch.
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().DistributedTracingEnabled)
                        {
                            DtHeaderHandler.SetDTDataInResponse(transaction, HttpContext.Current);
                        }

                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                        {
                            ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                        }
                        transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    }
                }
                // Reached for a new transaction that HttpContext could not name, or for an
                // existing transaction with a null name. A null or non-OperationContext param2
                // makes the is-test false, and the code falls through to the param1 check.
                if (transaction.TransactionMetaData.TransactionName == null && param2 is OperationContext)
                {
                    OperationContext context1 = param2 as OperationContext;
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(context1);
                    if (transaction.SetTransactionName(transaction.TransactionMetaData.HttpRequest.RequestUrl, TransactionType.Web, TransactionNamePriority.Framework))
                    {
                        transaction.TransactionMetaData.SetTraceIdFromRequestHeader(context1);
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().DistributedTracingEnabled)
                        {
                            DtHeaderHandler.SetDTDataInResponse(transaction, context1);
                        }

                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                        {
                            ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                        }
                        transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    }
                }
                // This is the last fallback. Unlike the two branches above, it writes no DT data
                // to the response.
                if (transaction.TransactionMetaData.TransactionName == null && param1 is RequestContext)
                {
                    RequestContext context2 = param1 as RequestContext;
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(context2);
                    if (transaction.SetTransactionName(transaction.TransactionMetaData.HttpRequest.RequestUrl, TransactionType.Web, TransactionNamePriority.Framework))
                    {
                        transaction.TransactionMetaData.SetTraceIdFromRequestHeader(context2);
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                        {
                            ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                        }
                        transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    }
                }

                // Whichever naming branch ran has already called DropTransaction. If no branch
                // named the transaction, the flag keeps its existing value.
                if (transaction.TransactionMetaData.IsDropped) return null;

                // param1 is recorded as the signature's argument, whichever source named the
                // transaction. A null methodName or context is kept as null.
                IJointPointSignature signature = new JointPointSignature(thisObj, (methodName != null ? methodName.ToString() : null), thisObj.GetType().ToString(), context != null ? context.ToString() : null, new Object[] { param1 });
                tracker = new DotNetAgent.Trackers.http.webservice.ChannelHandlerWebServiceTracker(transaction as ITransactionTrackerState, signature, null);
                // The tracker gets a WebServiceConnBuilder built from the same signature.
                if (tracker != null) tracker.SetConnectionInfoBuilder(new WebServiceConnBuilder(signature));
                if (tracker == null)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // If the failure came before the tracker was assigned, the method returns null.
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", ex.Message, ex.StackTrace);
            }
            return tracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
            // With no try/catch here, an exception thrown by FinishTrackerFactory propagates to
            // the instrumented caller.
            FinishTrackerFactory.FinishTracker(tracker, methodName);
        }
    }
}
