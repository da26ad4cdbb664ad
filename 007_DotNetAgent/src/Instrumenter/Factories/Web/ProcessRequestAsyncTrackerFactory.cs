/*
 * Starts an HttpRequestTracker for an async request-processing method inside the current,
 * non-dropped transaction, with a ConnectionInfoBuilder attached. Unlike the handler-execution
 * factory, it never creates or names a transaction. Two finishers delegate to
 * FinishTrackerFactory; the second also passes the method's return object to FinishAsyncTracker.
 */
using System;
using System.ServiceModel;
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
    public class ProcessRequestAsyncTrackerFactory
    {
        /// <summary>
        /// Returns null when the agent is disabled, when there is no transaction, or when it is
        /// dropped. A null thisObj, methodName or componentName throws, which is logged, and null
        /// is returned.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object componentName)
        {
            ITracker requestTracker = null;
            try
            {
                DateTime requestBeginTime = DateTime.UtcNow;
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;

                if (transaction.TransactionMetaData.IsDropped)
                    return null;

                // The signature records thisObj's type name and uses the caller's component name.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), componentName.ToString());
                
                requestTracker = new HttpRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                requestTracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder(jointPointSignature));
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

        /// <summary>
        /// The return object is passed through so FinishAsyncTracker can act on it; unlike the
        /// EntityFramework finisher, exceptions are not caught here.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName, object returnobj)
        {
            FinishTrackerFactory.FinishAsyncTracker(tracker, methodName, returnobj);
        }
    }
}
