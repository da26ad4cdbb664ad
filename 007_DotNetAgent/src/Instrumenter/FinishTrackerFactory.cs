/*
 * Ends trackers handed back by instrumented code once a method returns, and attaches the results
 * to the current transaction. Each entry point returns early when the agent is disabled, when
 * there is no tracker, or when the current transaction is absent or dropped. The synchronous
 * overloads end the tracker at once; the HttpWebResponse one first copies the status code,
 * optional headers and distributed-trace data onto the tracker's connection info. The async
 * overloads take the tracker off the call stack, hold the transaction, and end the tracker in a
 * continuation that releases the transaction when the returned task finishes. Failures are logged
 * and swallowed.
 */
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.DistributedTracing;
using DotNetAgent.Transactions;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using DotNetAgent.Trackers.DistributedTracing;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Util.Exceptions;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.Instrumenter
{
    [SecuritySafeCritical]
    public class FinishTrackerFactory
    {
        /// <summary>
        /// Plain synchronous finish: the tracker is ended only while a live, non-dropped
        /// transaction is current and the tracker reports CanDropTracker as false; otherwise it is
        /// left as it is.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            try
            {
                // Checked first, so a disabled agent never reads the transaction service.
                if (!Agent.Instance.IsAgentEnabled)
                {
                    return;
                }

                // The tracker arrives as object from instrumented code; a value that is not an
                // ITracker makes the call a no-op.
                ITracker tracker = trackerObj as ITracker;
                if (tracker == null)
                {
                    return;
                }
                ITransaction itx = TransactionService.GetCurrentTransaction();
                if (itx != null && !(itx.TransactionMetaData.IsDropped))
                {
                    if (tracker != null && !tracker.CanDropTracker)
                    {
                        tracker.End();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception from the transaction service or tracker.End stops here, so the
                // instrumented method carries on with its own return value.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while finishing tracker with mehtodName: {0}", ex);
            }
        }

        /// <summary>
        /// Deferred finish for methods that return a Task: the tracker must outlive the synchronous
        /// return, so ending it moves into a continuation on the task. With a null task nothing
        /// happens and the tracker is never ended. For a tracker without a parent, outstanding
        /// transactions are cleared right after the continuation is scheduled, usually before the
        /// task itself completes.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishAsyncTracker(object trackerObj, object methodName, object returnTaskObj)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                {
                    return;
                }

                if (trackerObj == null)
                {
                    return;
                }

                if (returnTaskObj != null)
                {
                    ITracker tracker = trackerObj as ITracker;

                    ITransaction itx = TransactionService.GetCurrentTransaction();
                    if (itx == null || itx.TransactionMetaData.IsDropped)
                    {
                        return;
                    }

                    // Removed from the call stack now, on the calling thread, because the
                    // continuation that ends the tracker may run later on another thread.
                    tracker.RemoveSegmentFromCallStack();
                    // Hold pairs with the Release in the continuation's finally block, which keeps
                    // the transaction open until the task finishes, whatever the task's outcome
                    // and even if ending the tracker fails.
                    itx.Hold();

                    Task returnTask = returnTaskObj as Task;
                    AgentLogger.Instance.Log.DebugFormat("Time before finish: {0}, {1}", DateTime.Now.ToString("hh:mm:ss.fff tt"), methodName);
                    // ContinueWith without options runs for every outcome, so the status test
                    // below always passes: RanToCompletion, Canceled and Faulted are the only
                    // final task states.
                    returnTask.ContinueWith(resultTask =>
                    {
                        try
                        {
                            // Executed after the task is completed (i.e., returned value is available)
                            // Clear tracker from top
                            if (resultTask.Status == TaskStatus.RanToCompletion || resultTask.Status == TaskStatus.Canceled || resultTask.Status == TaskStatus.Faulted)
                            {
                                // Only a faulted task carries an Exception, which is recorded as a
                                // fatal ExceptionModel built from its AggregateException; a
                                // cancelled task has none and ends like a success.
                                if (resultTask.Exception != null)
                                {
                                    ExceptionModel ex = new ExceptionModel(resultTask.Exception, "fatal", true);
                                    tracker.End(ex);

                                }
                                else
                                {
                                    AgentLogger.Instance.Log.DebugFormat("Time after finish: {0}", DateTime.Now.ToString("hh:mm:ss.fff tt"));
                                    tracker.End();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while ending are logged at error level, and the finally block
                            // still releases the transaction.
                            AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
                        }
                        finally
                        {
                            itx.Release();
                        }
                    });

                    // Clears outstanding transaction
                    if (!(tracker.ParentTrackerId.HasValue))
                        TransactionService.RemoveOutstandingTransactions();
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Variant for Task&lt;HttpResponseMessage&gt; results: besides the deferred end, a
        /// successful response adds its status code, optionally its headers, and distributed-trace
        /// data to the tracker's connection info. Cancellation and faults are recorded as fatal
        /// exceptions instead, with no response data.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishAsyncTracker(object trackerObj, object methodName, Task<HttpResponseMessage> returnTaskObj)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                {
                    return;
                }

                if (trackerObj == null)
                {
                    return;
                }

                if (returnTaskObj != null)
                {
                    ITracker tracker = trackerObj as ITracker;

                    ITransaction itx = TransactionService.GetCurrentTransaction();
                    if (itx == null || itx.TransactionMetaData.IsDropped)
                    {
                        return;
                    }

                    tracker.RemoveSegmentFromCallStack();
                    itx.Hold();
                    Task<HttpResponseMessage> returnTask = returnTaskObj;

                    AgentLogger.Instance.Log.DebugFormat("Time before finish: {0}, {1}", DateTime.Now.ToString("hh:mm:ss.fff tt"), methodName);
                    returnTask.ContinueWith(resultTask =>
                    {
                        try
                        {
                            // Executed after the task is completed (i.e., returned value is available)
                              
                            if (resultTask.Status == TaskStatus.Canceled || resultTask.Status == TaskStatus.Faulted)
                            {
                                // A cancelled task has no Exception, so a TaskCanceledException
                                // built from the task is recorded instead; a faulted task's
                                // AggregateException is used as it is.
                                Exception exception = (Exception)resultTask.Exception ?? new TaskCanceledException(resultTask);
                                AgentLogger.Instance.Log.DebugFormat("External call {0} ended with status {1}: {2}", methodName, resultTask.Status, exception.GetBaseException().Message);
                                tracker.End(new ExceptionModel(exception, "fatal", true));
                            }
                            else if(resultTask.Status == TaskStatus.RanToCompletion)
                            {
                                // Reading Result does not block here, because the task has already
                                // completed successfully.
                                var httpResponse = resultTask.Result;
                                // Distributed-trace data is taken from the response only when
                                // tracing is enabled; when it is IDistributedTraceData, its
                                // InstanceId is stored as the external app's instance id.
                                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled)
                                {
                                    var additionalData = DtHeaderHandler.GetAdditionaldata(httpResponse);

                                    tracker.AddAdditionalData(additionalData);
                                    if (additionalData != null && additionalData is IDistributedTraceData)
                                    {
                                        var distributedTraceData = (additionalData as IDistributedTraceData);
                                        AgentLogger.Instance.Log.DebugFormat("Setting APM instanceId for the tracker {0}", tracker.Signature.MethodName);
                                        tracker.ConnectionInfoBuilder.SetExternalAppInstanceId(distributedTraceData.InstanceId);
                                    }
                                }
                                // Clear tracker from top
                                if (resultTask.Exception != null)
                                {
                                    ExceptionModel ex = new ExceptionModel(resultTask.Exception, "fatal", true);
                                    tracker.End(ex);
                                }
                                else
                                {
                                    AgentLogger.Instance.Log.DebugFormat("Time after finish: {0}", DateTime.Now.ToString("hh:mm:ss.fff tt"));
                                    // Set External call Data reponse code And response headers
                                    if (httpResponse != null)
                                    {
                                        AgentLogger.Instance.Log.DebugFormat("Setting External call response code : {0}", (int)httpResponse.StatusCode);
                                        // StatusCode is an enum that holds the HTTP code, so the
                                        // cast yields the number; for example,
                                        // HttpStatusCode.NotFound becomes 404.
                                        tracker.ConnectionInfoBuilder.SetExternalCallResponseCode((int)httpResponse.StatusCode);
                                        if ((Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>() as IHttpConfig).RecordHttpHeaders)
                                        {
                                            // Each header name maps to its values joined by
                                            // commas; for example, two values a and b become
                                            // "a,b". HttpResponseMessage.Headers excludes content
                                            // headers such as Content-Type, so those are not
                                            // recorded.
                                            Dictionary<string, string> responseHeaderValuePairs = new Dictionary<string, string>();
                                            foreach (var header in httpResponse.Headers)
                                            {
                                                responseHeaderValuePairs[header.Key] = string.Join(",", header.Value);
                                            }
                                            tracker.ConnectionInfoBuilder.SetExternalCallResponseHeaders(responseHeaderValuePairs);
                                        }
                                    }
                                

                                    // finish the tracker
                                    tracker.End();
                                }
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex.ToString());
                        }
                        finally
                        {
                            // Runs after any outcome, including an exception while reading the
                            // response, so each Hold above is matched by exactly one Release.
                            itx.Release();
                        }
                    });
                    // Clears outstanding transaction
                    if (!(tracker.ParentTrackerId.HasValue))
                        TransactionService.RemoveOutstandingTransactions();
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Synchronous finish for HttpWebResponse calls: the status code and, when enabled, the
        /// headers are copied only if a response was passed, while the distributed-trace lookup and
        /// the final End happen either way. Unlike the two-argument overload, this one does not
        /// check CanDropTracker.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName, HttpWebResponse responseObject)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                {
                    return;
                }

                ITracker tracker = trackerObj as ITracker;
                if (tracker == null)
                {
                    return;
                }

                ITransaction itx = TransactionService.GetCurrentTransaction();
                if (itx != null && !(itx.TransactionMetaData.IsDropped))
                {
                    string methodNameString = Convert.ToString(methodName ?? "");

                    if (responseObject != null)
                    {
                        tracker.ConnectionInfoBuilder.SetExternalCallResponseCode((int)responseObject.StatusCode);
                        if ((Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>() as IHttpConfig).RecordHttpHeaders)
                        {
                            Dictionary<string, string> responseHeaderValuePairs = new Dictionary<string, string>();
                            foreach (string header in responseObject.Headers.AllKeys)
                            {
                                // WebHeaderCollection's indexer returns all values of a repeated
                                // header joined by commas, so each name maps to one string.
                                responseHeaderValuePairs[header] = responseObject.Headers[header];
                            }
                            tracker.ConnectionInfoBuilder.SetExternalCallResponseHeaders(responseHeaderValuePairs);
                        }
                    }

                    IAdditionalData result = null;
                    // With tracing disabled, result stays null, and that null is still passed to
                    // AddAdditionalData.
                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled) 
                        result = DtHeaderHandler.GetAdditionaldata(responseObject);

                    tracker.AddAdditionalData(result);
                    if (result != null && result is IDistributedTraceData)
                    {
                        var distributedTraceData = (result as IDistributedTraceData);
                        AgentLogger.Instance.Log.DebugFormat("Setting APM instanceId for the tracker {0}", tracker.Signature.MethodName);
                        tracker.ConnectionInfoBuilder.SetExternalAppInstanceId(distributedTraceData.InstanceId);
                    }
                    if (tracker != null)
                    {
                        tracker.End();
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while finishing tracker with mehtodName: {0}", ex);
            }
        }
    }
}
