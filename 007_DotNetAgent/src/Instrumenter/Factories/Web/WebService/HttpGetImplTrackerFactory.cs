/*
 * Builds web-service trackers for intercepted calls whose arg1 may be a remoting
 * IMethodCallMessage. Seven fixed method names are turned away before any transaction work. With
 * no current transaction, a call is tracked only when the background-transaction setting is on,
 * and a transaction is then created from HttpContext.Current. The four-argument path, and its
 * three-argument overload that passes "WCF", names the transaction as Web and retries from
 * OperationContext when the name is empty. The five-argument overload names it as BackGround and
 * never calls DropTransaction. All paths return null for a dropped transaction and otherwise a
 * WebServiceTracker with a WebServiceConnBuilder.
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
using System.Security;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Trackers.http;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.Instrumenter.Factories.Web.WebService
{
    [SecuritySafeCritical]
    public class HttpGetImplTrackerFactory
    {
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object arg1, Object methodName, Object context)
        {
            return InvokeTrackerPrivate(thisObj, arg1, methodName, context);
        }


        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object arg1, Object methodName)
        {
            // This supplies the fixed context "WCF" so the private method can call ToString on it.
            return InvokeTrackerPrivate(thisObj, arg1, methodName, "WCF");
        }


        [SecuritySafeCritical]
        private static Object InvokeTrackerPrivate(Object thisObj, Object arg1, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                DateTime currentDateTime = DateTime.UtcNow;
                if (!Agent.Instance.IsAgentEnabled) return null;
                // The filter runs before the transaction lookup, so a turned-away call never
                // creates a transaction.
                if (!IgnoreJoinPoint(arg1)) return null;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                // With no transaction and background transactions off, the method only logs at
                // debug level and returns null.
                if (transaction == null && !Agent.Instance.ConfigManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Debug("Enable background transaction to view this service transaction.");
                    return null;
                }
                IJointPointSignature signature;
                if (transaction == null)
                {
                    transaction = TransactionService.GetOrCreateTransaction(true);
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    transaction.TransactionMetaData.SetRequestBeginTime(currentDateTime);
                    String url = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                    // The boolean result is not used. The empty-name check below decides whether
                    // the connect and drop steps run.
                    transaction.SetTransactionName(url, TransactionType.Web, TransactionNamePriority.Framework);
                    // A named transaction goes on to the drop check. An empty name is left to the
                    // OperationContext retry below.
                    if (!string.IsNullOrEmpty(transaction.TransactionMetaData.TransactionName.RawTransactionName))
                    {
                        if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                        {
                            ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                        }
                        transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                    }
                }
                // This also covers an existing transaction whose raw name is empty, which is then
                // renamed from the WCF context.
                if (String.IsNullOrEmpty(transaction.TransactionMetaData.TransactionName.RawTransactionName) && OperationContext.Current != null)
                {
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(OperationContext.Current);
                    String url = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                    transaction.SetTransactionName(url, TransactionType.Web, TransactionNamePriority.Framework);
                    // If the name is still empty after the WCF retry, the method returns null
                    // without a tracker or a drop decision.
                    if (string.IsNullOrEmpty(transaction.TransactionMetaData.TransactionName.RawTransactionName)) return null;

                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                    {
                        ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                    }
                    transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                }

                // A new transaction named in either branch has already been through
                // DropTransaction. An existing, named transaction keeps its flag.
                if (transaction.TransactionMetaData.IsDropped) return null;

                // arg1, the possibly remoting message, is recorded as the signature's argument. A
                // null methodName or context throws, and the method returns null.
                signature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString(), new Object[] { arg1 });
                tracker = new WebServiceTracker(transaction as ITransactionTrackerState, signature, null);
                tracker.SetConnectionInfoBuilder(new WebServiceConnBuilder(signature));
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", ex.Message, ex.StackTrace.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// This overload names a new transaction as BackGround and reads the begin time during
        /// setup rather than at entry. arg2 is not recorded.
        /// </summary>
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object arg1, Object arg2, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                if (!IgnoreJoinPoint(arg1)) return null;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null && !Agent.Instance.ConfigManager.GetCurrentConfig<BasicTypes.Config.IBackgroundTransactionConfig>().BackgroundTransaction)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Debug("Enable background transaction to view this service transaction.");
                    return null;
                }
                IJointPointSignature signature;
                if (transaction == null)
                {
                    transaction = TransactionService.GetOrCreateTransaction(true);
                    transaction.TransactionMetaData.SetUpWebTransactionMetaData(HttpContext.Current);
                    transaction.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                    String url = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                    // The name's success is not checked, and no empty-name retry follows on this
                    // path.
                    transaction.SetTransactionName(url, TransactionType.BackGround, TransactionNamePriority.Framework);

                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                    {
                        ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                    }
                    // DropTransaction is not called on this path, so this check and the one after
                    // it read the flag exactly as the new transaction holds it.
                    if (transaction.TransactionMetaData.IsDropped) return null;
                }

                if (transaction.TransactionMetaData.IsDropped) return null;
                // As in the private path, only arg1 goes into the signature.
                signature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString(), new Object[] { arg1 });
                tracker = new WebServiceTracker(transaction as ITransactionTrackerState, signature, null);
                tracker.SetConnectionInfoBuilder(new WebServiceConnBuilder(signature));
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", ex.Message, ex.StackTrace.ToString());
            }
            return tracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(Object trackerObj, Object methodName)
        {
            FinishTrackerFactory.FinishTracker(trackerObj, methodName);
        }

        /// <summary>
        /// Returns false, which makes both InvokeTracker paths return null, when arg1 is an
        /// IMethodCallMessage whose MethodName exactly matches one of the seven names below. The
        /// match is case-sensitive. Any other value returns true and the call is tracked. For
        /// example, MethodName "SendRUMData" gives false, while "GetData" gives true.
        /// </summary>
        [SecuritySafeCritical]
        private static bool IgnoreJoinPoint(Object arg1)
        {
            // A null arg1 fails this is-test, so it returns true.
            if (arg1 is System.Runtime.Remoting.Messaging.IMethodCallMessage)
            {
                var messageCall = arg1 as System.Runtime.Remoting.Messaging.IMethodCallMessage;
                if (messageCall.MethodName == "StartAgentService") return false;
                if (messageCall.MethodName == "CheckConfiguration") return false;
                if (messageCall.MethodName == "SendAgentId") return false;
                if (messageCall.MethodName == "StopAgentService") return false;
                if (messageCall.MethodName == "SendThreadData") return false;
                if (messageCall.MethodName == "SendException") return false;
                if (messageCall.MethodName == "SendRUMData") return false;
            }
            return true;
        }
    }
}
