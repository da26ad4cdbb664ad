/*
 * Per-request middleware that starts a web transaction and, when enabled, redirects the response
 * body into a MemoryStream so a JSON body can be recorded. It then runs the rest of the pipeline,
 * records response details and ends the transaction through TransactionFactory. Agent errors are
 * logged and never stop the request. Exceptions from later middleware end the transaction with
 * that exception and are rethrown. The inspection flag is an instance field, so a false from
 * EndTransaction for one request turns off HttpContext error inspection for every later request
 * this instance handles.
 */
using WelreRel.DotNetAgent.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Transactions;
using System.Net.Mime;
using DotNetAgent.Trackers.http;

namespace DotNetAgent.Instrumenter.Factories.Web
{
  public  class CalteRioMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Passed into and replaced by every EndTransaction call; once false it stays false,
        /// because EndTransaction only ever changes it to false.
        /// </summary>
        volatile private bool inspectHttpContextForErrorsIsEnabled = true;
        public CalteRioMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            ITransaction transaction = null;
            DotNetAgent.BasicTypes.Trackers.ITracker tracker = null;

            Stream originalBodyStream = null;
            MemoryStream memoryStream = null;
            bool captureResponseBodyEnabled = false;

            if (Agent.Instance != null && Agent.Instance.IsAgentEnabled)
            {
                try
                {
                    // Read per request, so a config change applies from the next request on.
                    captureResponseBodyEnabled = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CaptureResponseBodyEnabled;
                    if (captureResponseBodyEnabled)
                    {
                        // Swapped before the rest of the pipeline runs, so downstream writes land
                        // in the buffer instead of going to the client.
                        memoryStream = SetStream(httpContext, out originalBodyStream);
                    }

                    transaction = TransactionFactory.StartTransaction(httpContext, out tracker);
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
                }

               

                if (transaction != null && !transaction.TransactionMetaData.IsDropped)
                {
                    try
                    {
                        // Runs only for transactions that were kept after the drop rules.
                        await transaction.TransactionMetaData.CaptureHttpFormParamsAsync(httpContext);
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
                    }
                }
            }
            
            //We are not catching any exception here as there is a different middle wear to handle it
            //If we raise the exception from below steps, it would be handled by other middle wear as this is our first wear.
            try
            {
                await _next.Invoke(httpContext);

                // A transaction started while the agent was enabled is not ended if the agent is
                // disabled by the time the request finishes.
                if (Agent.Instance != null && Agent.Instance.IsAgentEnabled && transaction != null)
                {
                    if (!transaction.TransactionMetaData.IsDropped)
                    {
                        try
                        {
                            if (transaction.TransactionMetaData.HttpRequest != null)
                                transaction.TransactionMetaData.HttpRequest.SetHttpResponseParams(httpContext.Response);
                            transaction.TransactionMetaData.CaptureMultipartFormFieldsIfParsed(httpContext);
                            // WriteResponseStream also restores the original stream and writes the
                            // buffered bytes to it.
                            if (captureResponseBodyEnabled)
                                await WriteResponseStream(transaction, httpContext, originalBodyStream, memoryStream);
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex);
                        }

                    } //Added for version 1.3.8, If the transaction object is being dropped, then no need to report
                    
                    // Runs for dropped transactions too, where EndTransaction only calls Finish.
                    inspectHttpContextForErrorsIsEnabled = TransactionFactory.EndTransaction(transaction, tracker, httpContext, null, inspectHttpContextForErrorsIsEnabled);
                }

                // Copies the buffer out only while it is still installed, for example when the
                // transaction was dropped or absent, or when the capture step failed before
                // restoring. After WriteResponseStream has run, Body is the original stream and
                // this step is skipped.
                if (memoryStream != null && httpContext.Response.Body == memoryStream)
                {
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    httpContext.Response.Body = originalBodyStream;
                    await memoryStream.CopyToAsync(originalBodyStream);
                }

            }
            catch (Exception ex)
            {
                // The body stream is restored on this path; the exception is passed on to
                // outer handlers.
                if (memoryStream != null && httpContext.Response.Body == memoryStream)
                    httpContext.Response.Body = originalBodyStream;
                System.Exception exception = ex;
                // EndTransaction reports the status as 500 when it is given an exception.
                if (Agent.Instance != null && Agent.Instance.IsAgentEnabled && transaction != null)
                    inspectHttpContextForErrorsIsEnabled =TransactionFactory.EndTransaction(transaction, tracker, httpContext, exception, inspectHttpContextForErrorsIsEnabled);
                // throw; keeps the original stack trace for the outer handlers.
                throw;
            }
            

        }

        private bool IsJsonContent(string contentType)
        {
            if (string.IsNullOrEmpty(contentType)) return false;
            try
            {
                var contentTypeSplit = new ContentType(contentType);

                var mediaType = contentTypeSplit.MediaType;

                // Compares only the media type, so "application/json; charset=utf-8" matches but
                // "text/json" or "application/problem+json" does not; a malformed header makes
                // ContentType throw and gives false.
                return mediaType == "application/json";
            }
#pragma warning disable CS0168 // Variable is declared but never used
            catch (Exception ex)
#pragma warning restore CS0168 // Variable is declared but never used
            {
                return false;
            }
        }



        private async Task WriteResponseStream(ITransaction transaction, HttpContext httpContext, Stream originalBodyStream,MemoryStream memoryStream)
        {
            memoryStream.Seek(0, SeekOrigin.Begin);//- Get the response body
            // Reads the whole buffered body as text; only JSON bodies are stored, but every body
            // is copied back to the client.
            var responseBodyText = await new StreamReader(memoryStream).ReadToEndAsync();
            
            memoryStream.Seek(0, SeekOrigin.Begin);//- Reset the body point to start point
            httpContext.Response.Body = originalBodyStream;
            // Once Body is reset, Invoke's own copy step sees a different stream and does not
            // write the bytes a second time.
            await httpContext.Response.Body.WriteAsync(memoryStream.ToArray(), 0, (int)memoryStream.Length);

            var isJsonContent = IsJsonContent(httpContext.Response.ContentType);
            if (isJsonContent)
            {
                // A null HttpRequest throws here, which Invoke logs after the body has already
                // been sent.
                transaction.TransactionMetaData.HttpRequest.InsertPostParamData("Response Body", responseBodyText);
            }
        }

        private MemoryStream SetStream(HttpContext httpContext, out Stream originalBodyStream)
        {
            originalBodyStream = httpContext.Response.Body;
            var memoryStream = new MemoryStream();
            httpContext.Response.Body = memoryStream;

            return memoryStream;
        }
    }
}
