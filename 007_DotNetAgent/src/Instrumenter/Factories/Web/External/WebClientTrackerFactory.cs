/*
 * Tracks WebClient operations. InvokeTracker pairs a WebRequestTracker with a
 * WebClientConnBuilder. Like the HttpWebRequest and HttpClient factories, it opens a background
 * transaction when none is current and the calling thread is not an agent thread. Unlike those
 * factories, it adds no tracing headers and records no request headers. FinishTracker passes the
 * returned object to FinishTrackerFactory.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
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
    public static class WebClientTrackerFactory
    {

        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName,object context)
        {
            DotNetAgent.BasicTypes.Trackers.ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                // Start names the background transaction after methodName, so WebClient calls made
                // outside any request are tracked rather than skipped.
                if (transaction == null && BackgroundTransactionStarter.CanStart())
                {
                    transaction = BackgroundTransactionStarter.Start(methodName.ToString());
                }
                if (transaction == null)
                {
                    return null;
                }
                if (transaction.TransactionMetaData.IsDropped)
                {
                    return null;
                }

                // The WebClient instance is the signature's target and supplies the class name. No
                // call arguments are recorded.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().ToString(), context: context.ToString());
                tracker = new WebRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);

                tracker.SetConnectionInfoBuilder(new WebClientConnBuilder(jointPointSignature));
                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                    return null;
                }
            }
            catch (Exception e)
            {
                // Message and stack trace are logged and the exception is swallowed; the
                // instrumented call continues.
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
