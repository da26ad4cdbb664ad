/*
 * Records a handled web exception as a one-shot ExceptionTracker and completes everything inside
 * the invoke call. It builds an ExceptionModel, reports the exception to
 * InstrumentationFailureDetector and gets or creates a transaction. It attaches the tracker's HTTP
 * request data, then ends the tracker and the transaction immediately, or finishes a dropped
 * transaction instead. InvokeTracker returns null on every path, so both FinishTracker overloads
 * are empty.
 */
using System;
using System.Web;
using System.Security;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Transactions;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Trackers.http;


namespace DotNetAgent.Instrumenter.Factories.Web
{
    [SecuritySafeCritical]
    public class WebExceptionTrackerFactory
    {

        /// <summary>
        /// Unlike most factories, this one creates a transaction when none exists, so an exception
        /// outside any tracked request still gets recorded.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object webException, object methodName)
        {  
            if(!Agent.Instance.IsAgentEnabled)
                return null; 

            try
            {
                ExceptionModel exceptionModel = new ExceptionModel(webException as Exception, false);
                ITransaction transaction = TransactionService.GetCurrentTransaction();

                Exception capturedEx = webException as Exception;
                // Only arguments that are actually Exception instances are reported to the
                // detector.
                if (capturedEx != null) InstrumentationFailureDetector.Observe(capturedEx);

                if (transaction == null)
                {
                    transaction = TransactionService.GetOrCreateTransaction(true);
                }

                // Convert.ToString turns a null methodName into an empty string, but a null
                // thisObj throws; the error is logged.
                JointPointSignature jointPointSignature = new JointPointSignature(thisObj, Convert.ToString(methodName), thisObj.GetType().FullName, "HANDLED_EXCEPTIONS");
                ExceptionTracker exceptionTracker = new ExceptionTracker(transaction as ITransactionTrackerState, jointPointSignature, null, exceptionModel);                                                
                    
                exceptionTracker.SetConnectionInfoBuilder(new ExceptionConnBuilder(jointPointSignature));
                ((IHttpTracker)exceptionTracker).CreateHttpRequest();
                // The drop check comes after the tracker is built and its HTTP request is
                // attached. A dropped transaction is finished, not ended, and the tracker is not
                // ended.
                if (transaction.TransactionMetaData.IsDropped){
                    transaction.Finish ();
                    return null;
                }
                // The tracker is ended before the transaction so that it is recorded before the
                // transaction closes.
                exceptionTracker.End();
                transaction.End(false);
            }
            catch(Exception e)
            {     
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }

            return null; 
        }

        /// <summary>
        /// Kept empty because InvokeTracker already ends the tracker and transaction and returns no
        /// tracker to finish.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object dummy)
        {
        }

        [SecuritySafeCritical]
        public static void FinishTracker()
        {
        }
    }
}
