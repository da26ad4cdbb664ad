/*
 * Creates an AmazonTracker on the current transaction whenever one of the InvokeTracker overloads
 * is called. The four overloads differ only in how many param arguments they accept, and none of
 * those arguments is read. All of them defer to InvokeTrackerPrivate, which builds a signature
 * from the target's ToString text, the method name and the context. It then attaches an
 * AwsConnBuilder and returns the tracker without ending it. FinishTracker passes a tracker on to
 * FinishTrackerFactory and logs any error.
 */
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.http.Cloud;
using DotNetAgent.Transactions;
using System;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Instrumenter.Factories.Web.Cloud
{
    [System.Security.SecuritySafeCritical]
    public class AmazonTrackerFactory
    {
        [System.Security.SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object param1, Object methodName,Object context)
        {
            return InvokeTrackerPrivate(thisObj, methodName, context);
        }
        [System.Security.SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object param1,Object param2, Object methodName, Object context)
        {
            return InvokeTrackerPrivate(thisObj, methodName, context);
        }
        [System.Security.SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object param1, Object param2, Object param3,Object methodName, Object context)
        {
            return InvokeTrackerPrivate(thisObj, methodName, context);
        }
        [System.Security.SecuritySafeCritical]
        public static Object InvokeTracker(Object thisObj, Object methodName, Object context)
        {
            return InvokeTrackerPrivate(thisObj, methodName, context);
        }
        /// <summary>
        /// Returns null when the agent is off, when there is no current transaction, or when that
        /// transaction is dropped. Otherwise it returns a new tracker that is not ended here.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        private static Object InvokeTrackerPrivate(Object thisObj, Object methodName, Object context)
        {
            if (!Agent.Instance.IsAgentEnabled)
                return null;

            ITracker tracker = null;
            ITransaction transaction = TransactionService.GetCurrentTransaction();
            if (transaction == null)
                return null;
            if (transaction.TransactionMetaData.IsDropped)
                return null;
            string contextStr = context == null ? string.Empty : context.ToString();
            string methodNameStr = methodName == null ? string.Empty : methodName.ToString();

            // A null target, method name or context each become an empty string. The type slot is
            // always empty, and the context fills the last slot.
            IJointPointSignature jointPoint = new JointPointSignature(thisObj == null ? string.Empty : thisObj.ToString(),
                                                                                      methodNameStr,
                                                                                     String.Empty,
                                                                                      contextStr);
            tracker = new AmazonTracker(transaction as ITransactionTrackerState, jointPoint, null);
            tracker.SetConnectionInfoBuilder(new AwsConnBuilder(jointPoint));
            // Ending the tracker is left to the FinishTracker path, which receives this returned
            // object.
            return tracker;
        }
        [System.Security.SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
            try
            {
                // Errors are caught and logged by message only, so nothing propagates back to the
                // caller.
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception e)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }

    }

}
