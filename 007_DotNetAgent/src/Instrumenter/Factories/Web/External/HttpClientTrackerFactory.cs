/*
 * Tracks outbound HttpClient sends. InvokeTracker creates an HttpClientTracker, opening a
 * background transaction when none is current and the thread permits. Then, in a finally block, it
 * adds distributed tracing and path analysis headers to the request and records its headers. The
 * three-argument FinishTracker passes the Task<HttpResponseMessage> returned by the hooked call to
 * FinishTrackerFactory.FinishAsyncTracker. The two-argument overload finishes without a return
 * value.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.DistributedTracing;
using DotNetAgent.Trackers.http.External;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using DotNetAgent.Transactions;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.Web.External
{
    [SecuritySafeCritical]
    public class HttpClientTrackerFactory
    {
        /// <summary>
        /// param1 is stored in the signature and receives the tracing headers. Its headers are
        /// recorded only when it is an HttpRequestMessage.
        /// </summary>
        public static object InvokeTracker(object thisObj, 
            object param1, 
            object methodName, 
            object context)
         {
            DotNetAgent.BasicTypes.Trackers.ITracker tracker = null;
            ITransaction transaction = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                transaction = TransactionService.GetCurrentTransaction();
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

                // The class name here is the runtime type's FullName, where the other factories
                // use ToString.
                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: thisObj, methodName: methodName.ToString(), className: thisObj.GetType().FullName, context: context.ToString(), paraObjects: new[] { param1 });
                tracker = new HttpClientTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                tracker.SetConnectionInfoBuilder(new HttpClientConnBuilder(jointPointSignature));
            }
            catch (Exception ex)
            {
                // Logged and swallowed. The finally block below still runs with whatever
                // transaction and tracker were assigned.
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
            }
            finally
            {
                // The finally block also runs after the early returns above. The transaction and
                // tracker null checks keep it from touching headers in those cases, and its own
                // catch keeps header errors from escaping.
                try
                {
                    // dt
                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled)
                    {
                        if (transaction != null && tracker != null)
                        {
                            // The trace parent is set from the tracker's span id before
                            // DtHeaderHandler writes the headers onto param1.
                            transaction.TransactionMetaData.SetTraceParentInRequestHeader(tracker.SpanId, param1);
                            DtHeaderHandler.SetRequestHeader(param1);
                        }
                    }
                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().PathAnalysisEnabled)
                    {
                        if (transaction != null && tracker != null)
                        {
                            DtHeaderHandler.SetOriginRequestHeader(param1, transaction);
                        }
                    }

                    // request headers
                    if (tracker != null && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().RecordHttpHeaders && param1 is HttpRequestMessage)
                    {
                        // Only HttpRequestMessage.Headers is read, so content headers such as
                        // Content-Type are not recorded. A header with values "a" and "b" is
                        // stored as "a,b".
                        HttpRequestMessage req = param1 as HttpRequestMessage;
                        var headers = new Dictionary<string, string>();
                        foreach (var kv in req.Headers)
                        {
                            headers[kv.Key] = string.Join(",", kv.Value);
                        }
                        tracker.ConnectionInfoBuilder.SetExternalCallRequestHeaders(headers);
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
                }
            }
            return tracker;
        }


        /// <summary>
        /// Used when the hook has the return value; a return that is not a
        /// Task&lt;HttpResponseMessage&gt; becomes null. Neither FinishTracker overload here
        /// catches exceptions.
        /// </summary>
        public static void FinishTracker(object tracker, object methodName, object returnObj)
        {
                               
            FinishTrackerFactory.FinishAsyncTracker(tracker, methodName, returnObj as Task<HttpResponseMessage>);
        }

        public static void FinishTracker(object tracker, object methodName)
        {
            
            FinishTrackerFactory.FinishTracker(tracker, methodName);
        }
    }
}
