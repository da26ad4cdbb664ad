/*
 * Creates a channel-handler web-service tracker for an intercepted call, starting a transaction
 * when the thread has none. A new transaction is first set up and named from HttpContext.Current.
 * If the transaction still has no name and a WCF OperationContext exists, setup and naming are
 * repeated from that context. Each successful naming step reads trace ids from request headers,
 * may send connect info to the exporter and calls DropTransaction; the IsDropped check then
 * decides whether a tracker is built. FinishTracker only writes a debug log and does not pass the
 * tracker on.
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
using DotNetAgent.Util;
using System.Security;
using DotNetAgent.Trackers.http.webservice;
using DotNetAgent.Trackers.DistributedTracing;

namespace DotNetAgent.Instrumenter.Factories.Web.WebService
{
    [SecuritySafeCritical]
    public class ChannelFactoryTrackerFactory
    {
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                // The begin time is taken before any transaction work, and it is used only if a
                // new transaction is created below.
                DateTime currentDateTime = DateTime.UtcNow;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    // Only a newly created transaction gets HttpContext metadata and a begin time.
                    // An existing transaction skips this whole block.
                    transaction = TransactionService.GetOrCreateTransaction(true);
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    transaction.TransactionMetaData.SetRequestBeginTime(currentDateTime);
                    // Trace ids, DT response data, the exporter connect and the drop call all run
                    // only when SetTransactionName returns true.
                    if (transaction.SetTransactionName(transaction.TransactionMetaData.HttpRequest.RequestUrl, TransactionType.Web, TransactionNamePriority.Framework))
                    {
                        transaction.TransactionMetaData.SetTraceIdFromRequestHeader(HttpContext.Current);
                        // The WCF request headers are read only as a fallback, when the
                        // HttpContext headers left TraceParentSpanId empty.
                        if (String.IsNullOrEmpty(transaction.TransactionMetaData.TraceParentSpanId) && OperationContext.Current != null)
                        {
                            transaction.TransactionMetaData.SetTraceIdFromRequestHeader(OperationContext.Current);
                        }
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().DistributedTracingEnabled)
                        {
                            DtHeaderHandler.SetDTDataInResponse(transaction, HttpContext.Current);
                        }

                        // When the raw name is empty, neither the exporter connect nor
                        // DropTransaction runs here, so IsDropped keeps whatever value the
                        // transaction already had.
                        if (!string.IsNullOrEmpty(transaction.TransactionMetaData.TransactionName.RawTransactionName))
                        {
                            // Connect info is sent only in exporter communication mode, and only
                            // while the transaction is not yet marked as connected.
                            if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                            {
                                ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                            }
                            transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                        }
                    }
                }
                // This applies to any transaction, new or existing, whose name is still null, and
                // only when an OperationContext exists. This path sets no begin time. Its DT
                // response data is written after the tracker is built.
                if (transaction.TransactionMetaData.TransactionName == null && OperationContext.Current != null)
                {
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(OperationContext.Current);
                    if (transaction.SetTransactionName(transaction.TransactionMetaData.HttpRequest.RequestUrl, TransactionType.Web, TransactionNamePriority.Framework))
                    {
                        transaction.TransactionMetaData.SetTraceIdFromRequestHeader(OperationContext.Current);
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                        {
                            ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                        }
                        transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    }
                }

                // Every naming path above has already called DropTransaction before this point, so
                // the flag read here reflects its outcome.
                if (transaction.TransactionMetaData.IsDropped) return null;

                // A null methodName or context becomes a null string in the signature. A null
                // thisObj throws on GetType, is logged, and makes the method return null.
                IJointPointSignature signature = new JointPointSignature(thisObj, (methodName != null ? methodName.ToString() : null), thisObj.GetType().ToString(), context != null ? context.ToString() : null);
                tracker = new DotNetAgent.Trackers.http.webservice.ChannelHandlerWebServiceTracker(transaction as ITransactionTrackerState, signature, null);
                if (tracker != null) tracker.SetConnectionInfoBuilder(new WebServiceConnBuilder(signature));
                if (tracker == null)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
                // This runs for every built tracker, whether the transaction is new or existing,
                // and passes OperationContext.Current as it stands, which can be null.
                if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().DistributedTracingEnabled)
                {
                    DtHeaderHandler.SetDTDataInResponse(transaction, OperationContext.Current);
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Exception at ChannelFactoryTrackerFactory : {0}", ex.ToString());
            }
            // If an exception occurred before the tracker was assigned, this is null.
            return tracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            try
            {
                // The empty catch keeps a logging failure from reaching the instrumented caller.
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.DebugFormat("Inside ChannelFactoryTrackerFactory.FinishTracker : {0}", methodName);
            }
            catch
            {
            }
        }
    }
}
