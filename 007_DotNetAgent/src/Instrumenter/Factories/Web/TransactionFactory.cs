/*
 * Starts and ends the agent's web transaction for one ASP.NET Core request; CalteRioMiddleware
 * calls it around the rest of the pipeline. StartTransaction gets or creates the transaction,
 * fills its request metadata, names it after the request URL, reads the incoming trace id and
 * applies the drop rules. For a kept transaction, it also creates an HttpRequestTracker and
 * registers a Response.OnStarting callback for distributed tracing headers. EndTransaction picks
 * the status code and exception to record, ends the tracker and hands back the inspection flag the
 * caller keeps for the next request. Failures are logged rather than thrown.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.DistributedTracing;
using DotNetAgent.Trackers.http;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using Microsoft.AspNetCore.Http;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class TransactionFactory
    {
        //This method can be used to start Transaction which composes of transaction, tracker (if enabled), Dispatcher (In place of Invoke method)
        public static ITransaction StartTransaction(HttpContext context, out ITracker tracker)
        {
            // Assigned before the try, so every early return or failure gives the caller a null
            // tracker.
            tracker = null;
            ITransaction transaction = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;

                transaction = SetUpTransaction(context);

                // When SetUpTransaction returns null this throws, and the null transaction is
                // returned.
                transaction.TransactionMetaData.DropTransaction(Agent.Instance.ConfigManager);
                // Dropped transactions get neither a tracker nor the response callback.
                if (!transaction.TransactionMetaData.IsDropped)
                {
                    tracker = SetUpTracker(transaction, context);

                    SubscribeDTDataInResponse(transaction, context);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex);
            }

            return transaction;
        }

        private static void SubscribeDTDataInResponse(DotNetAgent.BasicTypes.Sequences.ITransaction transaction, Microsoft.AspNetCore.Http.HttpContext context)
        {
            try
            {
                if (context == null) return;
                if (transaction == null) return;

                // OnStarting runs just before the response headers are sent, the last point at
                // which headers can still be added.
                context.Response.OnStarting(() =>
                {
                    var agent = Agent.Instance;
                    if (agent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !transaction.IsConnectedToExporter )
                    {
                        DotNetAgent.Util.ExporterUtility.SendConnectInfoToExporter(agent, transaction);
                    }

                    // IsDropped is read again because the drop rules can run later in the request,
                    // as InvokeHandlerMethodAsyncTrackerFactory does.
                    if (!transaction.TransactionMetaData.IsDropped && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled)
                    {
                        DtHeaderHandler.SetDTDataInResponse(transaction, context);
                    }

                    return Task.CompletedTask;
                });
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
        }

        private static ITransaction SetUpTransaction(HttpContext context)
        {
            if (!Agent.Instance.IsAgentEnabled) return null;
            ITransaction transaction = null;
            try
            {
                // If a later step throws, the partly set-up transaction is still returned.
                transaction = TransactionService.GetOrCreateTransaction(true);
                transaction.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                transaction.TransactionMetaData.SetUpWebTransactionMetaData(context);

                var requestUrl = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                // Framework-priority name from the URL; InvokeHandlerMethodAsyncTrackerFactory
                // later sets an MVC-priority name from the action.
                transaction.SetTransactionName(requestUrl, TransactionType.Web, TransactionNamePriority.Framework);
               
                transaction.TransactionMetaData.SetTraceIdFromRequestHeader(context);

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);

            }
            return transaction;
        }

        private static ITracker SetUpTracker(ITransaction transaction, HttpContext context)
        {
            ITracker tracker = null;
            if (transaction == null) return tracker;

            //To begin part of request tracker
            try
            {
                // Uses fixed names and carries the HttpContext as the only method argument.
                IJointPointSignature joinPointSignature = new JointPointSignature("MiddleWarePipeline",
                                                                                  "MiddleWarePipeline.Invoke",
                                                                                  "MiddleWarePipeline", "ASPNET_CORE",
                                                                                  new object[] { context });

                tracker = new HttpRequestTracker(transaction as ITransactionTrackerState, joinPointSignature, null);
                tracker.SetConnectionInfoBuilder(new HttpRequestConnBuilder(joinPointSignature));
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }
            return tracker;
        }

        public static bool EndTransaction(ITransaction transaction, ITracker tracker, HttpContext httpContext,
            Exception exception, bool inspectHttpContextForErrorsIsEnabled)
        {
            try
            {
                // Each early return passes the flag back unchanged.
                if (transaction == null) return inspectHttpContextForErrorsIsEnabled;
                if (transaction.TransactionMetaData.IsDropped)
                {
                    // Dropped transactions are finished without a response code or a tracker end.
                    transaction.Finish();
                    return inspectHttpContextForErrorsIsEnabled;
                }

                // Without a tracker, nothing is recorded and the transaction is not finished.
                if (tracker == null) return inspectHttpContextForErrorsIsEnabled;

                int httpResponseCode = httpContext.Response.StatusCode;

                if (exception != null)
                {
                    // An exception from later middleware is recorded as 500, whatever StatusCode
                    // currently holds.
                    httpResponseCode = 500;
                }
                else
                {
                    if (inspectHttpContextForErrorsIsEnabled)
                    {
                        try
                        {
                            //THE CODE IS TO CAPTURE THE 404,500 ERROR DETAIL FROM THE RESPONSE CODE AND SOME EXCEPTION THAT CAN BE FETCHED USING HttpContext.
                            if (httpResponseCode >= 400)
                            {
                                transaction.TransactionMetaData.SetError(true);
                                var exceptionHandlerFeature = httpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                                if (exceptionHandlerFeature != null)
                                {
                                    exception = exceptionHandlerFeature?.Error; //GET DETAIL OF EXCEPTION E.G exception.Message, exception.StackTrace
                                }
                            }
                        }
                        catch
                        {
                            // Any failure here returns false; CalteRioMiddleware stores it, so
                            // HttpContext inspection stays off for all later requests through that
                            // middleware.
                            inspectHttpContextForErrorsIsEnabled = false;
                        }
                    } //THIS IS THE CODE FOR RELEVANT HTTPCONTEXT STUFF - STATUSCODE, EXCEPTION, IHTTPFEATURE -- END --
                }

                // A transaction found dropped at this point is only finished, with no error or
                // response code.
                if (transaction.TransactionMetaData.IsDropped)
                {
                    transaction.Finish();
                    return inspectHttpContextForErrorsIsEnabled;
                }

                // The exception passed in, or else the one from the exception-handler feature, is
                // captured here, once.
                if (exception != null)
                {
                    transaction.CaptureError(exception);
                }

                // Set before tracker.End, which is the last step for a recorded request.
                transaction.TransactionMetaData.HttpRequest.SetResponseCode(httpResponseCode);

                tracker.End();


            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
            }

            return inspectHttpContextForErrorsIsEnabled;
        }
    }
}
