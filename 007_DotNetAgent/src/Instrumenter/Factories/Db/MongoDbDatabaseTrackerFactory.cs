/*
 * Creates a tracker for instrumented MongoDB driver database-level calls and ends it through
 * FinishTrackerFactory. It follows the collection factory but has no method-name filter and uses
 * MongoDbDatabaseConnBuilder.
 */
using System;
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
    [SecuritySafeCritical]
    public class MongoDbDatabaseTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param, object methodName, object componentNameObject)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                // An existing, non-dropped transaction is required; none is created here.
                ITransaction sequence = TransactionService.GetCurrentTransaction();
                if (sequence == null)
                    return null;
                if (sequence.TransactionMetaData.IsDropped)
                    return null;

                // The call parameter goes in the signature's argument array for the connection
                // builder. A null thisObj, methodName or componentNameObject throws, which is
                // logged, and null is returned.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), componentNameObject.ToString(), new object[] { param });
                tracker = new DotNetAgent.Trackers.http.External.MongoDbTracker(sequence as ITransactionTrackerState, jointPointSignature, null);
                tracker.SetConnectionInfoBuilder(new Trackers.ConnectionBuilders.MongoDbDatabaseConnBuilder(jointPointSignature));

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
