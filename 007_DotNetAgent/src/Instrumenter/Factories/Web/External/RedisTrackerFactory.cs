/*
 * Creates RedisTracker instances for Redis client calls inside an existing transaction, storing
 * paramMessage in the signature for RedisConnBuilder. Besides the usual agent and transaction
 * guards, InvokeTracker returns null when the transaction reports no current tracker after the new
 * one is built. FinishTracker forwards the returned object to FinishTrackerFactory.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.http.External;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using DotNetAgent.Transactions;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.Web.External
{
    [SecuritySafeCritical]
    public static class RedisTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj,object paramMessage, object methodName, object context)
        {
            ITracker tracker = null;
            try
            {

                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    return null;
                }
                if (transaction.TransactionMetaData.IsDropped)
                {
                    return null;
                }

                // paramMessage is the only parameter captured, at index 0 of paraObjects.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString(), paraObjects: new[] { paramMessage });
                tracker = new RedisTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new RedisConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
                // The new tracker is handed back only if transaction.CurrentTracker is set once it
                // is built. Otherwise the caller gets null.
                if (transaction.CurrentTracker == null)
                    return null;

            }
            catch (Exception e)
            {
                // The full exception text is logged and the exception is swallowed.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Finish errors are logged by message only and not rethrown.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            try
            {
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Error("EX : " + ex.Message);
            }
        }
    }
}
