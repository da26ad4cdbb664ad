/*
 * Creates trackers for Db2 transaction calls, but only inside an existing transaction that has not
 * been dropped. It never starts a transaction, and finishing is handed to FinishTrackerFactory.
 * Failures are logged and give a null tracker.
 */
using System;
using System.Security;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers.db;
using DotNetAgent.Transactions;

namespace DotNetAgent.Instrumenter.Factories.Db2
{
    /// <summary>
    /// For Db2 Transaction
    /// </summary>
    [SecuritySafeCritical]
    public class Db2TransactionFactory
    {
        /// <summary>
        /// Tracker for Db2 Transaction
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static dynamic InvokeTracker(object thisObj, object methodName, object componentNameObject)
        {
            // Delegates with a null param1, which builds a signature without an argument array.
            return InvokeTracker(thisObj, null, methodName, componentNameObject);
        }

        /// <summary>
        /// Tracker for Db2 Transaction
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static dynamic InvokeTracker(object thisObj, object param1, object methodName, object componentNameObject)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled || Agent.Instance.AgentManager == null)
                {
                    return null;
                }

                ITransaction currentTrans = TransactionService.GetCurrentTransaction();

                // There is no fallback to creating a transaction, so calls made outside a live,
                // non-dropped transaction are not tracked.
                if (currentTrans == null || currentTrans.TransactionMetaData.IsDropped)
                {
                    return null;
                }

				string componentName = (componentNameObject != null ? componentNameObject.ToString() : null) ?? string.Empty;
				string mName = (methodName != null ? methodName.ToString() : null) ?? string.Empty;
				// The declaring type comes from the runtime type of thisObj, or is empty when it
				// is null. A non-null param1 is passed as a one-element argument array.
				IJointPointSignature jp = param1 == null ? new JointPointSignature(thisObj, mName, thisObj?.GetType().ToString() ?? string.Empty, componentName) : new JointPointSignature(thisObj, mName, thisObj?.GetType().ToString() ?? string.Empty, componentName, new object[] { param1 });

                return new Db2TransactionTracker(currentTrans as ITransactionTrackerState, jp, null);
            }
            catch (Exception e)
            {
                // Any failure while building the signature or tracker is logged as critical, and
                // null is returned so instrumented code continues.
                AgentLogger.Instance.Log.CriticalErrorFormat("Db2TransactionFactory.InvokeTracker Ex: {0}", e); ;
                return null;
            }
        }

        /// <summary>
        /// Tracker for DB Transaction
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
			FinishTrackerFactory.FinishTracker(trackerObj, methodName);
        }
    }
}
