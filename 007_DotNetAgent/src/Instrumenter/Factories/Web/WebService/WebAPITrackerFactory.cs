/*
 * Builds an MVC request tracker for an intercepted Web API call. When the thread has no
 * transaction, it creates one from HttpContext.Current and always calls DropTransaction on it. An
 * existing transaction is used as it is and is subject only to the IsDropped check. The finally
 * block adds the thread to thread profiling when that is enabled. The two-argument FinishTracker
 * finishes the tracker and removes the thread. The three-argument one finishes a dropped
 * transaction, or finishes a kept transaction's tracker through FinishAsyncTracker with the
 * returned object.
 */
using System;
using DotNetAgent.BasicTypes.Sequences;
using System.Web;
using DotNetAgent.Trackers;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.BasicTypes;
using System.ServiceModel;
using WelreRel.DotNetAgent.Logging;
using System.Security;
using DotNetAgent.Trackers.http;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Trackers.DistributedTracing;
using DotNetAgent.Util;

namespace DotNetAgent.Instrumenter.Factories.Web.WebService
{
    [SecuritySafeCritical]
    public class WebAPITrackerFactory
    {
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object param1, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                DateTime currentDateTime = DateTime.UtcNow;
                if (!Agent.Instance.IsAgentEnabled) return null;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                IJointPointSignature signature;
                if (transaction == null)
                {
                    transaction = TransactionService.GetOrCreateTransaction(true);
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    transaction.TransactionMetaData.SetRequestBeginTime(currentDateTime);
                    String url = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                    // The naming result is not checked, and there is no empty-name test. The
                    // exporter connect and DropTransaction run for every new transaction.
                    transaction.SetTransactionName(url, TransactionType.Web, TransactionNamePriority.Framework);
                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                    {
                        ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                    }
                    transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                }
                // This return is inside the try, so the finally block still registers the thread
                // for profiling.
                if (transaction.TransactionMetaData.IsDropped) return null;

                // Trace ids are read from HttpContext for both new and existing transactions, and
                // only after the drop check.
                transaction.TransactionMetaData.SetTraceIdFromRequestHeader(HttpContext.Current);
                // param1 is recorded as the signature's argument. A null methodName or context
                // throws here, and the method returns null.
                signature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString(), new Object[] { param1 });
                tracker = new MvcRequestTracker(transaction as ITransactionTrackerState, signature, null);
                tracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder(signature));

                if (tracker != null && Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().DistributedTracingEnabled)
                {
                    // The interception's own context argument is passed to the DT header handler,
                    // not HttpContext.Current.
                    DtHeaderHandler.SetDTDataInResponse(transaction, context);
                }
                if (tracker == null)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
            }
            finally
            {
                try
                {
                    // This runs after early returns too, so a dropped transaction still registers
                    // the thread. The IsAgentEnabled test keeps a disabled agent from doing so.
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
        public static void FinishTracker(Object tracker, Object methodName)
        {
            FinishTrackerFactory.FinishTracker(tracker, methodName);
            // The thread is removed after the tracker is finished, whether or not the transaction
            // was dropped.
            if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled) Agent.Instance.ThreadProfilingService.RemoveCurrentThread();
        }

        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName, Object returnobj)
        {
            ITransaction transaction = TransactionService.GetCurrentTransaction();
            // Without a current transaction, the tracker is not finished and the thread stays
            // registered for profiling.
            if (transaction == null) return;
            if (transaction.TransactionMetaData.IsDropped)
            {
                // A dropped transaction gets only Finish. FinishAsyncTracker is not called, and
                // the thread is not removed.
                transaction.Finish();
            }
            else
            {
                // For a kept transaction, the returned object is handed on with the tracker, and
                // the thread is then removed when profiling is enabled.
                FinishTrackerFactory.FinishAsyncTracker(tracker, methodName, returnobj);
                if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled) Agent.Instance.ThreadProfilingService.RemoveCurrentThread();
            }
        }



    }
}
