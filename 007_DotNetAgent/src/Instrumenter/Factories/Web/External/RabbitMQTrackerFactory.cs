/*
 * Creates RabbitMQTracker instances for RabbitMQ client calls made inside an existing transaction.
 * There is one InvokeTracker overload per hooked call shape: instance only, exchange plus routing
 * key, or a single queue. Each overload runs the same guards (agent enabled, a current transaction
 * that is not dropped) and never starts a background transaction. The overloads differ only in the
 * parameter objects they store and the connection builder they pick. The returned object is later
 * passed to FinishTracker, which forwards it to FinishTrackerFactory.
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
    public class RabbitMQTrackerFactory
    {
        /// <summary>
        /// Overload for calls where only the instance is known. RabbitMQConnBuilder gets a
        /// signature without parameter objects.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName,object context)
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

                // The runtime type name of thisObj is the class name, so a null instance throws
                // and is logged below.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString());
                tracker = new RabbitMQTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new RabbitMQConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                // Message and stack trace are logged and the exception is swallowed.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Overload taking an exchange and a routing key. Overloads are chosen by argument count:
        /// five arguments select this one, four the queue overload and three the instance-only one.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object exchange, object routingKey, object methodName, object context)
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

                // paraObjects holds the exchange at index 0 and routingKey at index 1.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString(), paraObjects: new[] { exchange, routingKey });
                tracker = new RabbitMQTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                // The same RabbitMQQueueConnBuilder as the queue overload, though here the
                // signature holds two parameter objects instead of one.
                tracker.SetConnectionInfoBuilder(new RabbitMQQueueConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                // Logged with stack trace and swallowed; any tracker already assigned is still
                // returned.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Overload for calls that name a single queue. It is chosen when the hook passes four
        /// arguments.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object queue, object methodName,object context)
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

                // paraObjects holds only the queue, at index 0, the slot where the other overload
                // puts the exchange.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString(), paraObjects: new[] { queue });
                tracker = new RabbitMQTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new RabbitMQQueueConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                // Same handling as the other overloads: log message and stack trace, then return
                // whatever was assigned.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Errors from FinishTrackerFactory are logged by message and not rethrown.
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
