/*
 * Creates a custom method tracker around an instrumented call, labelled with the target's full
 * type name and the given context string, and ends it through FinishTrackerFactory. Unlike the SQL
 * factories, it needs no current transaction and checks no SQL settings; whatever
 * GetCurrentTransaction returns, including null, goes to the tracker. In every method, exceptions
 * are logged by message and swallowed.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;

using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.Transactions;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Util.StackTraces;

using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.Instrumenter.Factories.Db
{
    [SecuritySafeCritical]
    public class EnterpriseLibraryTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;
                if (Agent.Instance.AgentManager == null)
                    return null;
                ITransaction sequence = TransactionService.GetCurrentTransaction();
                // A dropped transaction stops tracking; a missing transaction does not.
                if (sequence != null)
                {
                    if (sequence.TransactionMetaData.IsDropped)
                        return null;
                }
                

                // methodName, thisObj and context are dereferenced here, so a null one throws; the
                // catch logs it and null is returned.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().FullName, context.ToString());

                // The transaction is passed as ITransactionTrackerState; the as-cast gives null if
                // it does not implement that interface.
                tracker = new DotNetAgent.Trackers.CustomMethodTracker(sequence as ITransactionTrackerState, jointPointSignature, null);
                

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created in custom tracker. Tracker is null");
                    return null;
                }

                // Unlike the database factories, the connection builder here takes only the
                // signature.
                tracker.SetConnectionInfoBuilder(new CustomConnBuilder(jointPointSignature));
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
            return tracker;
        }

        /// <summary>
        /// This overload passes a null tracker and an empty method name to FinishTrackerFactory.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker()
        {
            try
            {
                FinishTrackerFactory.FinishTracker(null, string.Empty);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }       

        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            try
            {
                // Only ITracker instances are forwarded; anything else, null included, is ignored.
                if (trackerObj is ITracker)
                {
                    FinishTrackerFactory.FinishTracker(trackerObj, methodName);
                } 
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }

    }
}
