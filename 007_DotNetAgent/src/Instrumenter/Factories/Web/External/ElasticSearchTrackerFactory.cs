/*
 * Creates and finishes trackers for instrumented Elasticsearch calls, but only inside an existing
 * transaction. InvokeTracker returns the tracker as an object. It returns null when the agent is
 * disabled, when no transaction is current or the current one is dropped, or when an early step
 * throws. The hooked method's exit later passes that object to FinishTracker, which forwards it to
 * FinishTrackerFactory.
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
    public class ElasticSearchTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param1, object param2, object methodName, object context)
        {
            ITracker tracker = null;
            try
            {

                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                // No background transaction is started here, unlike the HTTP factories. Without a
                // current transaction the call is simply not tracked.
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    return null;
                }
                if (transaction.TransactionMetaData.IsDropped)
                {
                    return null;
                }

                // Only param2 is stored as a parameter object. The runtime type name of thisObj
                // becomes the class name, so a null thisObj, methodName or context throws here and
                // ends in the catch.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString(), paraObjects: new object[] { param2 });
                tracker = new ElasticSearchTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new ElasticSearchConnBuilder(jointPointSignature));
                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so the instrumented method keeps running.
                // The returned tracker may be null, or assigned but without a connection builder
                // if SetConnectionInfoBuilder threw.
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Errors from FinishTrackerFactory are logged with their message only and are not
        /// rethrown.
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
