/*
 * Creates an AzureServiceBusTracker on the current transaction, attaches an
 * AzureServiceBusConnBuilder, and returns the tracker without ending it; FinishTracker forwards a
 * tracker to FinishTrackerFactory. The signature uses the target object itself, its runtime type
 * name, the method name and the context as given. A null for any of the last three throws inside
 * the try, gets logged, and null is returned.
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
    public class AzureServiceBusTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object methodName, Object context)
        {
            ITracker tracker = null;
            try
            {
                // Returns null when the agent is off, when there is no transaction, or when the
                // transaction is dropped.
                if (!Agent.Instance.IsAgentEnabled)
                    return null;
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;
                if (transaction.TransactionMetaData.IsDropped)
                    return null;
                // The target object is passed as is rather than as text, and GetType().ToString()
                // supplies its full type name for the type slot.
                IJointPointSignature jointPoint = new JointPointSignature(thisObj,
                                                                        methodName.ToString(),
                                                                        thisObj.GetType().ToString(),
                                                                        context.ToString());
                tracker = new AzureServiceBusTracker(transaction as ITransactionTrackerState, jointPoint, null);
                tracker.SetConnectionInfoBuilder(new AzureServiceBusConnBuilder(jointPoint));
                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            return tracker;
        }
        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
            try
            {
                // Errors from finishing are caught and logged by message only, so nothing reaches
                // the caller.
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }

    }

}
