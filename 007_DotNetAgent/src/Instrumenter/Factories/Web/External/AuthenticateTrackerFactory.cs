/*
 * Builds a web-request tracker for an intercepted call, but only when the agent is enabled and the
 * current thread already holds a transaction that is not dropped; it never creates a transaction
 * itself. The tracker gets a connection-info builder made from the same signature and is returned
 * as a plain object, which the instrumented code later passes back to FinishTracker. FinishTracker
 * hands it to FinishTrackerFactory. Both methods catch and log every exception, so agent failures
 * do not reach the instrumented code.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.http.External;
using DotNetAgent.Transactions;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.Web.External
{
    [SecuritySafeCritical]
    public static class AuthenticateTrackerFactory
    {
        [SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object param1, Object param2, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                DateTime currentDateTime = DateTime.Now;
                if (!Agent.Instance.IsAgentEnabled) return null;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null) return null;

                if (transaction.TransactionMetaData.IsDropped) return null;

                // Only param2 is recorded as the signature's argument. methodName and context are
                // converted with ToString without a null check, so a null for either, or for
                // thisObj, throws here, is logged by the catch, and the method returns null.
                IJointPointSignature signature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), context.ToString(), new Object[] { param2 });
                tracker = new WebRequestTracker(transaction as ITransactionTrackerState, signature, null);
                tracker.SetConnectionInfoBuilder(new AuthenticateConnBuilder(signature));
                if (tracker == null)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", ex.Message, ex.StackTrace.ToString());
            }
            // After an exception this holds whatever was assigned before the failure. That is
            // null, or a tracker already built if SetConnectionInfoBuilder threw.
            return tracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
            try
            {
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("EX : " + ex.Message);
            }
        }
    }
}
