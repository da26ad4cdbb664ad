/*
 * Creates, names and finishes the root tracker for ASP.NET handler execution. The InvokeTracker
 * overloads lead to InvokeTrackerPrivate, which gets or creates the web transaction, names it from
 * the request URL, applies the drop rules, and then picks a tracker class from the current
 * handler's type name. FinishTracker copies response data onto the transaction and ends the
 * tracker. One case is different: a root tracker under an async handler, when an end-request hook
 * entry exists and async tracking is enabled. There FinishTracker parks the tracker and its
 * transaction in HttpContext.Items, and CompletePendingRootTracker takes them out and ends them
 * later. The current thread is added to thread profiling on invoke and removed on finish or
 * deferral.
 */
using System;
using System.Web;
using System.Security;
using System.ServiceModel;
using System.Collections.Generic;
using System.Security.Permissions;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.http;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.DistributedTracing;
using DotNetAgent.BasicTypes.Config;


namespace DotNetAgent.Instrumenter.Factories.Web
{
    [SecuritySafeCritical]
    public class CallHandlerExecutionStepTrackerFactory
    {
        /// <summary>
        /// FinishTracker writes the two pending keys and CompletePendingRootTracker reads and
        /// clears them, so both sides must use the same strings. EndRequestHookKey is only tested
        /// for presence here; FinishTracker defers only when some entry under it already exists.
        /// </summary>
        public const string PendingRootTrackerKey = "Evsavo.PendingRootTracker";
        public const string PendingRootTransactionKey = "Evsavo.PendingRootTransaction";
        public const string EndRequestHookKey = "Evsavo.EndRequestHook";

        /// <summary>
        /// Does nothing when the context is null or no tracker was parked. It is intended to run
        /// once the async work has finished, so the tracker covers the whole async window.
        /// Exceptions are logged and never reach the caller.
        /// </summary>
        [SecuritySafeCritical]
        public static void CompletePendingRootTracker(HttpContext context)
        {
            try
            {
                if (context == null || !context.Items.Contains(PendingRootTrackerKey))
                    return;

                ITracker tracker = context.Items[PendingRootTrackerKey] as ITracker;
                ITransaction transaction = context.Items[PendingRootTransactionKey] as ITransaction;
                // Both entries are removed before End is called, so a second call for the same
                // request finds nothing and cannot end the tracker twice.
                context.Items.Remove(PendingRootTrackerKey);
                context.Items.Remove(PendingRootTransactionKey);

                if (tracker == null)
                    return;

                // Response data is read from the context now, after the async work has run, rather
                // than when the handler method returned.
                if (transaction != null && transaction.TransactionMetaData != null && transaction.TransactionMetaData.HttpRequest != null)
                    transaction.TransactionMetaData.HttpRequest.SetHttpResponseParams(context);

                // The tracker is ended even when the transaction or its HttpRequest is missing;
                // only the response copy is skipped.
                tracker.End();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while completing deferred root tracker: {0}", e);
            }
        }

        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object componentName)
        {
            return InvokeTrackerPrivate(thisObj, methodName, componentName);
        }

        /// <summary>
        /// Uses the component name "PROCESS_REQUEST" when the instrumented call gives none.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName)
        {
            return InvokeTrackerPrivate(thisObj, methodName, "PROCESS_REQUEST");
        }

        /// <summary>
        /// Returns null when the agent is disabled, when the transaction is dropped, or when
        /// SetUpTracker declines an infrastructure handler. Any exception is logged, and whatever
        /// tracker was built so far is returned.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTrackerPrivate(object thisObj, object methodName, object componentName)
        {
            // The start time is taken before any agent work so that setup cost falls inside the
            // measured request time.
            DateTime requestBeginTime = DateTime.UtcNow;
            ITracker executionStepTracker = null;

            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return executionStepTracker;

                HttpContext context = HttpContext.Current;
                ITransaction transaction = null;

                transaction = SetUpTransaction(requestBeginTime);
                // DropTransaction applies the configured drop rules, so the transaction has to be
                // named by SetUpTransaction first; IsDropped is read afterwards.
                transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                if (transaction.TransactionMetaData.IsDropped)
                    return null;
                executionStepTracker = SetUpTracker(transaction, thisObj, methodName, componentName);
                // Distributed-tracing data goes into the response only when a tracker was actually
                // created.
                if (executionStepTracker != null && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled)
                {
                    DtHeaderHandler.SetDTDataInResponse(transaction, context);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", e.Message, e.StackTrace.ToString());
            }
            finally
            {
                // The finally block runs on every exit, including the early returns above, so the
                // thread is registered for profiling whenever the agent is enabled and profiling
                // is on.
                try
                {
                    if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled)
                        Agent.Instance.ThreadProfilingService.AddCurrentThread();
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
                }
            }
            return executionStepTracker;
        }

        /// <summary>
        /// The order matters: SetUpWebTransactionMetaData fills HttpRequest, whose RequestUrl then
        /// becomes the transaction name at Framework priority. MvcExecuteTrackerFactory names the
        /// transaction again later at MVC priority. If any step throws, the error is logged and the
        /// partly prepared transaction is still returned.
        /// </summary>
        private static ITransaction SetUpTransaction(DateTime requestBeginTime)
        {
            if (!Agent.Instance.IsAgentEnabled)
                return null;

            ITransaction transaction = null;

            HttpContext context = HttpContext.Current;

            try
            {
                transaction = TransactionService.GetOrCreateTransaction(true);

                transaction.TransactionMetaData.SetRequestBeginTime(requestBeginTime);
                transaction.TransactionMetaData.SetUpWebTransactionMetaData(context);

                string url = transaction.TransactionMetaData.HttpRequest.RequestUrl;

                transaction.SetTransactionName(url, TransactionType.Web, TransactionNamePriority.Framework);

                transaction.TransactionMetaData.SetTraceIdFromRequestHeader(context);

            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }

            return transaction;
        }

        /// <summary>
        /// Chooses the tracker class from the lower-cased full type name of the current handler.
        /// For example, a handler type named "System.Web.Mvc.MvcHandler" contains "mvc" and gets an
        /// MvcRequestTracker. Two System.ServiceModel activation handlers get no tracker at all. A
        /// missing handler gives an empty name and falls through to HttpRequestTracker.
        /// </summary>
        private static ITracker SetUpTracker(ITransaction transaction, object thisObj, object methodName, object componentName)
        {
            ITracker tracker = null;
            if (transaction == null)
                return tracker;

            try
            {
                // Check for ServiceHttpHandler / HttpHandler (raw framework HTTP service infrastructure).
                var handlerObj   = (HttpContext.Current != null ? HttpContext.Current : null) != null ? HttpContext.Current.CurrentHandler : null;
                // The name is lower-cased so that all comparisons below are case-insensitive;
                // nested types appear with '+' in FullName, as in the script handler wrapper.
                string handlerTypeName = handlerObj != null ? handlerObj.GetType().FullName.ToLower() : string.Empty;
                bool isInfraHandler = handlerTypeName == "system.servicemodel.activation.servicehttphandlerfactory+servicehttphandler"
                                   || handlerTypeName == "system.servicemodel.activation.httphandler";
                if (isInfraHandler)
                {
                    return null;
                }

                // A null thisObj, methodName or componentName throws here; the exception is caught
                // below and null is returned.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().ToString(), componentName.ToString());

                // This is a substring match, so any handler type name containing "mvc" anywhere
                // takes this branch before the exact script-handler comparison is tried.
                if (handlerTypeName.Contains("mvc"))
                {
                    tracker = new MvcRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                    tracker.SetConnectionInfoBuilder(new ConnectionInfoBuilder(jointPointSignature));
                }
                else if (handlerTypeName.Equals("system.web.script.services.scripthandlerfactory+handlerwrapper"))
                {
                    tracker = new WebServiceTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                    tracker.SetConnectionInfoBuilder(new WebServiceConnBuilder(jointPointSignature));
                }
                else
                {
                    tracker = new HttpRequestTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                    tracker.SetConnectionInfoBuilder(new HttpRequestConnBuilder(jointPointSignature));
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Checks run in this order: agent disabled, no current transaction, transaction dropped,
        /// argument not an ITracker. A dropped transaction is finished here without ending any
        /// tracker. When the argument is not an ITracker, the method returns without touching the
        /// transaction.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return;

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                {
                    AgentLogger.Instance.Log.Debug("Transaction is null..!");
                    return;
                }

                if (transaction.TransactionMetaData.IsDropped)
                {
                    AgentLogger.Instance.Log.Debug("Transaction dropped..!");
                    transaction.Finish();
                    return;
                }

                ITracker tracker = trackerObj as ITracker;
                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Debug("Tracker is null in finish tracker..!");
                    return;
                }

                // The deferral condition below also requires that nothing is parked yet. Only the
                // first qualifying root tracker of a request is deferred; any later one is ended
                // straight away.
                HttpContext httpContext = HttpContext.Current;

                // Async handler: defer root tracker End() until EndRequest so the full async window is captured.
                if (tracker.IsRootTracker
                    && httpContext != null
                    && httpContext.Items.Contains(EndRequestHookKey)
                    && httpContext.CurrentHandler is System.Web.IHttpAsyncHandler
                    && !httpContext.Items.Contains(PendingRootTrackerKey)
                    && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AspNetAsyncHandlerTrackingEnabled)
                {
                    // The thread is released from profiling here because the parked tracker will
                    // be ended at request end, possibly on another thread.
                    httpContext.Items[PendingRootTrackerKey] = tracker;
                    httpContext.Items[PendingRootTransactionKey] = transaction;
                    if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled)
                        Agent.Instance.ThreadProfilingService.RemoveCurrentThread();
                    return;
                }

                // Response data is set before End so the ending tracker sees the response values.
                if (transaction.TransactionMetaData.HttpRequest != null)
                    transaction.TransactionMetaData.HttpRequest.SetHttpResponseParams(HttpContext.Current);

                tracker.End();

                // Thread removal follows End, matching the AddCurrentThread call made in
                // InvokeTrackerPrivate.
                if (Agent.Instance.IsAgentEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ThreadProfilingEnabled)
                    Agent.Instance.ThreadProfilingService.RemoveCurrentThread();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while finishing tracker with mehtodName: {0}", e);
            }
        }
    }
}
