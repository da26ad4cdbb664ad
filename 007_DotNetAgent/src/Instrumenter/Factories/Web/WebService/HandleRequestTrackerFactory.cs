/*
 * Starts tracking of an intercepted WCF request-handling call, but only under the IIS integrated
 * pipeline. When the thread has no transaction, it creates one from HttpContext.Current, or from
 * OperationContext.Current when there is no HttpContext. Both public InvokeTracker overloads go
 * through InvokeTrackerPrivate, and the two-argument overload supplies "WCF" as the context.
 * Whatever the outcome inside the try, the finally block adds the current thread to thread
 * profiling when that is enabled. FinishTracker then finishes the tracker and either calls Finish
 * on a dropped transaction or ends a kept one and removes the thread from profiling.
 */
using System;
using DotNetAgent.BasicTypes.Sequences;
using System.Web;
using DotNetAgent.Trackers.http.webservice;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.BasicTypes;
using System.ServiceModel;
using System.ServiceModel.Channels;
using DotNetAgent.Trackers.DistributedTracing;
using System.Security;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.Instrumenter.Factories.Web.WebService
{
    [SecuritySafeCritical]
    public class HandleRequestTrackerFactory
    {
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object methodName, Object context)
        {
            return InvokeTrackerPrivate(thisObj, methodName, context);
        }

        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object methodName)
        {
            // This overload lets context.ToString in the private method work on a fixed, non-null
            // value.
            return InvokeTrackerPrivate(thisObj, methodName, "WCF");
        }

        [SecuritySafeCritical]
        private static Object InvokeTrackerPrivate(Object thisObj, Object methodName, Object context)
        {
            ITracker tracker = null;

            // This check sits before the try, so under the classic pipeline the method returns
            // null without reaching the thread-profiling finally block.
            if (!HttpRuntime.UsingIntegratedPipeline) return null;

            try
            {
                DateTime currentDateTime = DateTime.UtcNow;
                // This return is inside the try, so the finally block still runs. Its own
                // IsAgentEnabled check keeps a disabled agent from registering the thread.
                if (!Agent.Instance.IsAgentEnabled) return null;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    transaction = TransactionService.GetOrCreateTransaction(true);
                    // HttpContext is preferred. OperationContext is used only when there is no
                    // HttpContext, for example in a service hosted without ASP.NET compatibility.
                    if (HttpContext.Current != null)
                    {
                        transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    }
                    else
                    {
                        transaction.TransactionMetaData.SetUpWebTransactionMetaData(OperationContext.Current);
                    }
                    transaction.TransactionMetaData.SetRequestBeginTime(currentDateTime);
                    var requestUrl = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                    if (transaction.SetTransactionName(requestUrl, TransactionType.Web, TransactionNamePriority.Framework))
                    {
                        // The cast to Object lets ?? combine the two different context types.
                        // HttpContext wins when both exist.
                        transaction.TransactionMetaData.SetTraceIdFromRequestHeader(HttpContext.Current ?? (Object)OperationContext.Current);
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().DistributedTracingEnabled)
                        {
                            if (HttpContext.Current != null)
                            {
                                DtHeaderHandler.SetDTDataInResponse(transaction, HttpContext.Current);
                            }
                            else if (OperationContext.Current != null)
                            {
                                DtHeaderHandler.SetDTDataInResponse(transaction, OperationContext.Current);
                            }
                            else
                            {
                                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Warn("Both  HttpContext.Current and  System.ServiceModel.OperationContext.Current are not available");
                            }

                        }

                        // An empty raw name returns null with no tracker, and DropTransaction
                        // is then reached only for named transactions. The thread-profiling registration
                        // in finally still runs.
                        if (string.IsNullOrEmpty(transaction.TransactionMetaData.TransactionName.RawTransactionName)) return null;

                        if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                        {
                            ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                        }
                        transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    }
                }
                // An existing transaction skips all setup above and faces only this drop check.
                if (transaction.TransactionMetaData.IsDropped) return null;

                // A null thisObj or methodName throws here. The exception is logged, the tracker
                // stays null, and the finally block still runs.
                IJointPointSignature signature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString());
                tracker = new HandleRequestWebServiceTracker(transaction as ITransactionTrackerState, signature, null);
                // This factory attaches a plain ConnectionInfoBuilder, not the
                // WebServiceConnBuilder used by the channel-handler factories.
                tracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder(signature));
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", ex.Message, ex.StackTrace.ToString());
            }
            finally
            {
                // The nested try keeps a thread-profiling failure from replacing the result. The
                // tracker computed above is still returned.
                try
                {
                    if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled) Agent.Instance.ThreadProfilingService.AddCurrentThread();
                }
                catch (Exception ex)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
                }
            }
            return tracker;
        }
        

        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            // The tracker is finished before the transaction, and the transaction is then read
            // again from the current thread.
            FinishTrackerFactory.FinishTracker(tracker, methodName);
            ITransaction transaction = TransactionService.GetCurrentTransaction();
            // Without a current transaction nothing is ended, and the thread is not removed from
            // profiling.
            if (transaction == null) return;
            if (transaction.TransactionMetaData.IsDropped)
            {
                // A dropped transaction only gets Finish. The profiling removal in the other
                // branch is not done here.
                transaction.Finish();
            }
            else
            {
                // A kept transaction is ended, and then the thread registered in
                // InvokeTrackerPrivate's finally block is removed when profiling is enabled.
                transaction.End(false);
                if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled) Agent.Instance.ThreadProfilingService.RemoveCurrentThread();
            }
        }
    }
}
