/*
 * Starts a DelegateProxyCallbackHttpTracker for a delegate callback, but only inside a current
 * transaction that exists and is not dropped; it never creates a transaction. The three-argument
 * overload ignores its context argument. FinishTracker passes null to FinishTrackerFactory in
 * place of the tracker object, together with the method name.
 */
using System;
using System.Security;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Transactions;
using DotNetAgent.Trackers.http;
using DotNetAgent.Trackers.ConnectionBuilders;


namespace DotNetAgent.Instrumenter.Factories.Web
{
    [SecuritySafeCritical]
    public class DelegateCallbackTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            return InvokeTracker(thisObj, methodName);
        }

        /// <summary>
        /// Returns null when the agent is disabled, when there is no current transaction, or when
        /// it is dropped. If construction throws, the exception is logged and null is returned.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;

                if (transaction.TransactionMetaData.IsDropped)
                    return null;

                // The signature holds only an argument array of thisObj and methodName, not the
                // separate type and component fields the other factories pass.
                IJointPointSignature jointPointSignature = new JointPointSignature(new object[] { thisObj, methodName });

                tracker = new DelegateProxyCallbackHttpTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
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
            try
            {
                // Exceptions from finishing are logged by message only.
                FinishTrackerFactory.FinishTracker(null, methodName);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }
    }
}
