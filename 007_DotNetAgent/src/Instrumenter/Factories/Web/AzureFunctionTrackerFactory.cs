/*
 * Entry and exit hooks for an Azure Functions invocation. InvokeTracker builds a join point
 * signature whose only method argument is param2, gets or creates the transaction and returns an
 * AzureFunctionTracker. It returns null when there is no transaction, when the transaction is
 * dropped or when anything throws. FinishTracker hands the tracker to the shared finish logic.
 */
using System;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Trackers.http.Cloud;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.http;
using DotNetAgent.Transactions;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class AzureFunctionTrackerFactory
    {
        public static object InvokeTracker(object thisObj, object param1,object param2, object methodName,object context)
        {
            ITracker webRequestTracker = null;
            try
            {

                // param2 becomes MethodArgs[0], which AzureFunctionTracker reads as the function
                // context; a null methodName or context throws here, and the catch returns null.
                IJointPointSignature joinPointSignature = new JointPointSignature(thisObj, methodName.ToString(),thisObj.GetType().FullName, context.ToString(), new object[] { param2 });

                ITransaction transaction = TransactionService.GetOrCreateTransaction(true);
                
                if (transaction == null) return null;
                
                if (transaction.TransactionMetaData.IsDropped) return null;

                webRequestTracker = new AzureFunctionTracker(transaction as ITransactionTrackerState, joinPointSignature, null);
                webRequestTracker.SetConnectionInfoBuilder(new AzureFunctionConnBuilder(joinPointSignature));

                             
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex);
            }
            return webRequestTracker;
        }

        public static void FinishTracker(object tracker, object methodName)
        {
            try
            {
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception does not reach the instrumented
                // method.
                AgentLogger.Instance.Log.Error("EX : " + ex.Message);
            }
        }



    }
}
