/*
 * Creates an AzureTracker on the current transaction, using a signature built from the target's
 * ToString text, the method name and the context. It attaches an AzureConnBuilder and returns the
 * tracker without ending it. A two-argument overload handles calls with no target by passing null.
 * FinishTracker forwards a tracker to FinishTrackerFactory and logs any error.
 */
using System;
using System.Security;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Instrumenter.Factories;
using DotNetAgent.Transactions;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.Trackers.ConnectionBuilders;
using System.Collections.Concurrent;
using DotNetAgent.Trackers.http.Cloud;

namespace DotNetAgent.Instrumenter.Factories.Web.Cloud
{
    [SecuritySafeCritical]
    public class AzureStorageTrackerFactory
    {
        /// <summary>
        /// Returns null when the agent is off, when there is no current transaction, or when that
        /// transaction is dropped.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object methodName, Object context)
        {
            ITracker tracker = null;
            if (!Agent.Instance.IsAgentEnabled)
                return null;
            ITransaction transaction = TransactionService.GetCurrentTransaction();
            if (transaction == null)
                return null;
            if (transaction.TransactionMetaData.IsDropped)
                return null;
            string contextStr = context == null ? string.Empty : context.ToString();
            string methodNameStr = methodName == null ? string.Empty : methodName.ToString();

            // A null target, method name or context each become an empty string, and the type slot
            // is always empty. For example, the two-argument overload always produces an empty
            // class name.
            IJointPointSignature jointPoint = new JointPointSignature(thisObj == null ? string.Empty : thisObj.ToString(),
                                                                                      methodNameStr,
                                                                                     String.Empty,
                                                                                      contextStr);
            tracker = new AzureTracker(transaction as ITransactionTrackerState, jointPoint, null);
            tracker.SetConnectionInfoBuilder(new AzureConnBuilder(jointPoint));
            return tracker;
        }

        [SecuritySafeCritical]
        public static object InvokeTracker(Object methodName, Object context)
        {
            // With a null target, this delegates to the three-argument form.
            return InvokeTracker(null, methodName, context);
        }

        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
            try
            {
                // Errors from finishing are caught and logged by message only.
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }

    }

}
