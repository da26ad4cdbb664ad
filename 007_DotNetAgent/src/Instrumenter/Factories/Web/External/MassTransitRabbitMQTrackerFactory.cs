/*
 * Creates trackers for MassTransit RabbitMQ operations that run inside an existing transaction.
 * Each pairs a MassTransitRabbitMQTracker with a MassTransitRabbitMQConnBuilder built from the
 * same signature. InvokeTracker returns null when the agent is off or when there is no current
 * transaction or only a dropped one, and it never opens a background transaction. FinishTracker
 * passes the returned object on to FinishTrackerFactory.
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
    public class MassTransitRabbitMQTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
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

                // The signature carries no parameter objects. The builder gets only the instance,
                // the method name, the runtime class name and the context.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString());
                tracker = new MassTransitRabbitMQTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new MassTransitRabbitMQConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                // The message and stack trace are logged and the exception is swallowed, so the
                // instrumented call continues.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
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
