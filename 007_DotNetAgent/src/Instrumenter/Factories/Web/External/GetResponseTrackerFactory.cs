/*
 * Tracks outbound HttpWebRequest calls. InvokeTracker builds a WebRequestTracker for the request,
 * opening a background transaction when none is current and the calling thread allows it. Then,
 * depending on the agent configuration, it writes distributed tracing and path analysis headers
 * onto the request and records its request headers. The tracker is returned as an object and later
 * given to one of the FinishTracker overloads. Each overload hands it to FinishTrackerFactory,
 * along with the HttpWebResponse when one is available.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.DistributedTracing;
using DotNetAgent.Trackers.http.External;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using DotNetAgent.Transactions;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.Web.External
{
    [SecuritySafeCritical]
    public class GetResponseTrackerFactory
    {

        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            return InvokeTrackerPrivate(thisObj, methodName, context);
        }

        /// <summary>
        /// Overload for hooks that supply no context; the literal "WEBREQUEST" is used as the
        /// context string.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName)
        {
            return InvokeTrackerPrivate(thisObj, methodName, "WEBREQUEST");
        }

        /// <summary>
        /// Shared body of both InvokeTracker overloads. It returns null instead of a tracker when
        /// the agent is disabled, when no transaction exists or can be started, when the
        /// transaction is dropped, or when the tracker cannot be built.
        /// </summary>
        [SecuritySafeCritical]
        private static object InvokeTrackerPrivate(object thisObj, object methodName, object context)
        {
            ITracker tracker = null;
            ITransaction transaction = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;

                transaction = TransactionService.GetCurrentTransaction();
                // A background transaction is opened only when nothing is current and the thread
                // is not one of the agent's own. Start names it after methodName.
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

                // The request's Address Uri, not the request itself, becomes the signature's
                // target object and supplies the class name.
                object uri = null;
                if (thisObj is HttpWebRequest)
                    uri = (thisObj as HttpWebRequest).Address;

                IJointPointSignature jointPointSignature = new JointPointSignature(
                    thisObj: uri,
                    methodName: methodName.ToString(),
                    className: uri.GetType().ToString(),
                    context: context.ToString());
                tracker = new WebRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                tracker.SetConnectionInfoBuilder(new WebRequestConnBuilder(jointPointSignature));

                //dt
                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled)
                {
                    // This step runs after the tracker is built because the trace parent uses
                    // tracker.SpanId. Both header calls act on the request object thisObj.
                    if (transaction != null && tracker != null)
                    {
                        // The span id is stored in the transaction metadata before DtHeaderHandler
                        // writes the request headers.
                        transaction.TransactionMetaData.SetTraceParentInRequestHeader(tracker.SpanId, thisObj);
                        DtHeaderHandler.SetRequestHeader(thisObj);
                    }
                }

                //pa
                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().PathAnalysisEnabled)
                {
                    // Path analysis adds an origin header taken from the transaction, and is
                    // switched separately from distributed tracing.
                    if (transaction != null && tracker != null)
                    {
                        DtHeaderHandler.SetOriginRequestHeader(thisObj, transaction);
                    }
                }

                // request headers
                if (tracker != null && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().RecordHttpHeaders && thisObj is HttpWebRequest)
                {
                    // Each key is copied once. WebHeaderCollection returns a key with several
                    // values as one comma-separated string, so two Accept values become
                    // "text/html,application/json".
                    HttpWebRequest req = thisObj as HttpWebRequest;
                    var headers = new Dictionary<string, string>();
                    foreach (var key in req.Headers.AllKeys)
                    {
                        headers[key] = req.Headers[key];
                    }
                    tracker.ConnectionInfoBuilder.SetExternalCallRequestHeaders(headers);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as critical and swallowed. Any tracker assigned before the
                // exception is still returned.
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex);
            }
            return tracker;
        }

        /// <summary>
        /// Exceptions from finishing are logged in full and not rethrown.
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
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Overload for hooks that see the return value. A return value that is not an
        /// HttpWebResponse reaches FinishTrackerFactory as null, and no catch surrounds this call.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName, object returnObj)
        {
            HttpWebResponse httpWebResponse = (returnObj as HttpWebResponse);
            FinishTrackerFactory.FinishTracker(tracker, methodName, httpWebResponse);
        }
    }
}
