/*
 * Starts an HttpRequestTracker for a synchronous request-processing call inside the current,
 * non-dropped transaction, with a ProcessRequestConnBuilder attached. The overload that takes a
 * context ignores it and forwards to the two-argument version. FinishTracker delegates straight to
 * FinishTrackerFactory.
 */
using System;
using System.Security;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers.http;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Transactions;
using DotNetAgent.Trackers.ConnectionBuilders;

namespace DotNetAgent.Instrumenter.Factories.Web
{    
    [SecuritySafeCritical]
    public class ProcessRequestTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            return InvokeTracker(thisObj, methodName);
        }

        /// <summary>
        /// Returns null when the agent is disabled, when there is no transaction, or when it is
        /// dropped. Exceptions are logged and the tracker built so far, if any, is returned.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName)
        {
            ITracker requestTracker = null;
            try
            {                
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;

                if (transaction.TransactionMetaData.IsDropped)
                    return null;

                // The signature holds only an argument array of thisObj and methodName, which
                // ProcessRequestConnBuilder receives.
                IJointPointSignature jointPointSignature = new JointPointSignature(new object[] { thisObj, methodName });

                requestTracker = new HttpRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                requestTracker.SetConnectionInfoBuilder(new ProcessRequestConnBuilder(jointPointSignature));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }

            return requestTracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            FinishTrackerFactory.FinishTracker(tracker, methodName);
        }
    }
}
