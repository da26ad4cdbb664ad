/*
 * Starts an EntityFrameworkTracker for an instrumented Entity Framework call inside the current,
 * non-dropped transaction, with an EntityFrameworkConnBuilder attached. Two finishers hand the
 * tracker to FinishTrackerFactory. One does a plain finish; the other also passes the instrumented
 * method's return object to FinishAsyncTracker.
 */
using System;
using System.Security;
using System.Web;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using DotNetAgent.Trackers.http;
using DotNetAgent.Trackers.db;
using DotNetAgent.Trackers.ConnectionBuilders;


namespace DotNetAgent.Instrumenter.Factories.Web
{
    [SecuritySafeCritical]
    public class EntityFrameworkTrackerFactory
    {        
        /// <summary>
        /// The context argument's ToString becomes the component name in the signature. A null
        /// thisObj, methodName or context throws; the exception is logged and null is returned.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            ITracker tracker = null;            
            
            try
            {
                if(!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;
                                
                if(transaction.TransactionMetaData.IsDropped)
                    return null;

                // The signature records the full type name of thisObj.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().FullName, context.ToString());

                // The tracker is bound to the transaction through its ITransactionTrackerState
                // view.
                tracker = new EntityFrameworkTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new EntityFrameworkConnBuilder(jointPointSignature));

                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            try
            {
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }

        /// <summary>
        /// The return object of the instrumented method is passed through so FinishAsyncTracker can
        /// act on it. Exceptions are logged by message and not rethrown.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName, object returnobj)
        {
            try
            {
                FinishTrackerFactory.FinishAsyncTracker(tracker, methodName, returnobj);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }
    }
}
