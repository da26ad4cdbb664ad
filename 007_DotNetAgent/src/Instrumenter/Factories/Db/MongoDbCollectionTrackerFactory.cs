/*
 * Creates a tracker for instrumented MongoDB driver collection operations, but only inside a
 * current transaction that is not dropped. The operation's parameter is stored in the signature's
 * argument array for MongoDbCollectionConnBuilder. The tracker is later ended through
 * FinishTrackerFactory.
 */
using System;
using System.Linq;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes.Sequences;


using DotNetAgent.Transactions;

namespace DotNetAgent.Instrumenter.Factories.Db
{
    public class MongoDbCollectionTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param, object methodName, object componentNameObject)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                // A FindOperation`1.Execute call is skipped when its parameter's type name lacks
                // RetryableReadContext; every other method name passes this filter, and a null
                // methodName or param throws into the catch.
                if (methodName.ToString() == "MongoDB.Driver.Core.Operations.FindOperation`1.Execute" && !param.GetType().FullName.Contains("RetryableReadContext"))
                {
                    return null;
                }
                // Unlike the SQL factories, no background transaction is created here.
                ITransaction sequence = TransactionService.GetCurrentTransaction();
                if (sequence == null)
                    return null;
                if (sequence.TransactionMetaData.IsDropped)
                    return null;

                // param becomes the signature's single-element argument array; a null thisObj or
                // componentNameObject throws, which is logged, and null is returned.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), componentNameObject.ToString(), new object[] { param });
                tracker = new DotNetAgent.Trackers.http.External.MongoDbTracker(sequence as ITransactionTrackerState, jointPointSignature, null);
                tracker.SetConnectionInfoBuilder(new Trackers.ConnectionBuilders.MongoDbCollectionConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Passes the tracker returned by InvokeTracker to FinishTrackerFactory.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            FinishTrackerFactory.FinishTracker(trackerObj, methodName);
        }


    }
}
