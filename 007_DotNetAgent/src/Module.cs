/*
 * Hooks an ASP.NET application's pipeline so that request errors feed agent transactions and a
 * real-user-monitoring script is injected into HTML responses. CalteRioHttpModuleFactory builds a
 * CalteRioAgentModule for an intercepted HttpApplication and calls Init. Init subscribes
 * BeginRequest and Error, and, depending on IAgentConfig switches, EndRequest,
 * PreSendRequestHeaders and PostRequestHandlerExecute. BeginRequest and PreSendRequestHeaders
 * maintain the per-instance headersWritten flag. The Error handler reads that flag to decide
 * whether a transaction can still be created and whether the status code can be taken from the
 * exception. The Error, EndRequest and PostRequestHandlerExecute handlers catch and log their own
 * exceptions.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Instrumenter;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Transactions;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Security.Authentication;
using System.Web;
using DotNetAgent.Util;
using DotNetAgent.RealUserMonitoring;
using System.IO;
using DotNetAgent.BasicTypes.Config;
using System.Net.Mime;
using DotNetAgent.Instrumenter.Factories.Web;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent
{
    public sealed class CalteRioAgentModule : IHttpModule
    {
        /// <summary>
        /// This is a per-request HttpContext.Items key. Once it is set, PostRequestHandlerExecute
        /// does not wrap the response filter again for that request.
        /// </summary>
        const string RumInjectedKey = "Evsavo.RUMInjected";
        bool initLog = false;
        /// <summary>
        /// The flag is instance state, not per-request state: BeginRequest resets it,
        /// PreSendRequestHeaders sets it and the Error handler reads it. If config disables the
        /// PreSendRequestHeaders subscription, the flag stays false after every BeginRequest.
        /// </summary>
        bool headersWritten = false;
        bool endRequestSubscribed = false;

        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            // This guards against subscribing twice if Init runs again on the same instance. The
            // flag is set only after subscription, so a null context leaves it false.
            if (initLog)
                return;
            if (context == null)
            {
                AgentLogger.Instance.Log.CriticalError("httpApplication is null in init in agentmodule.");
                return;
            }
            context.BeginRequest += Context_BeginRequest;
            // Each switch is read from the current config once here, so a later config change does
            // not alter which events this instance handles.
            if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AspNetAsyncHandlerTrackingEnabled)
            {
                context.EndRequest += Context_EndRequest;
                endRequestSubscribed = true;
            }
            else
                AgentLogger.Instance.Log.Info("EndRequest subscription skipped (aspnet.async.handler.tracking.enabled=false).");
            context.Error += context_Error;
            if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().DisablePreSendRequestHeadersEnabled)
                context.PreSendRequestHeaders += Context_PreSendRequestHeaders;
            else
                AgentLogger.Instance.Log.Info("PreSendRequestHeaders subscription skipped (disable.presend.reqheaders=true).");
            if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ForceStopRUMInjectionEnabled)
                context.PostRequestHandlerExecute += Context_PostRequestHandlerExecute;

            if (!initLog)
            {
                initLog = true;
            }            
        }

        void Context_PostRequestHandlerExecute(object sender, EventArgs e)
        {
            try
            {
                if (Agent.Instance == null)
                    return;
                if (!Agent.Instance.IsAgentEnabled)
                    return;
                // An empty snippet means there is nothing to inject; together with the agent
                // checks above, this returns before the response is inspected.
                if (string.IsNullOrEmpty(Agent.Instance.RealUserMonitorSnippet))
                    return;
                HttpApplication httpApplication = (HttpApplication)sender;
                if (httpApplication == null)
                    return;
                if (httpApplication.Context.Items.Contains(RumInjectedKey))
                    return;
               
                Stream stream = GetStreamInjector(httpApplication.Response);
                if (stream != null)
                {
                    // The injector wraps the Filter that was current when GetStreamInjector read
                    // it, so earlier filters stay in the chain.
                    httpApplication.Response.Filter = stream;
                    httpApplication.Context.Items[RumInjectedKey] = true;
                    AgentLogger.Instance.Log.Debug("Injected RUM Script successfully.");
                }
                
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        private Stream GetStreamInjector(HttpResponse response)
        {
            if (response == null)
                return null;

            Stream responseStream = response.Filter;
            System.Text.Encoding encoding = response.ContentEncoding;
            string contentType = response.ContentType;
            AgentLogger.Instance.Log.DebugFormat("ContentType : {0}", contentType);
            if (!IsHtmlContent(contentType))
            {
                AgentLogger.Instance.Log.InfoFormat("RUM script injection ignored. The page is not HTML.");
                return null;
            }
            // The new stream receives the snippet, the response encoding and the current Filter
            // stream, and the caller installs it as Response.Filter.
            return new RealUserMonitoringStreamInjector(Agent.Instance.RealUserMonitorSnippet, encoding, responseStream);
        }

        static bool IsHtmlContent(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
                return false;
            try
            {
                // MediaType drops parameters, so "text/html; charset=utf-8" passes and
                // "application/json" does not.
                var mediaType = new ContentType(contentType).MediaType;
                return mediaType == "text/html";
            }
            //Invalid content type may be provied by a custom aspx
            catch
            {
                return false;
            }            
        }

        void Context_BeginRequest(object sender, EventArgs e)
        {
            headersWritten = false;
            // Records in the request's Items that this module's EndRequest handler is attached; it
            // is set only when Init made that subscription.
            if (endRequestSubscribed && sender is HttpApplication app)
                app.Context.Items["Evsavo.EndRequestHook"] = true;
        }

        void Context_EndRequest(object sender, EventArgs e)
        {
            try
            {
                // This handler runs only when the async-handler tracking switch was on at Init,
                // and it passes the request's HttpContext on.
                if (sender is HttpApplication app)
                    CallHandlerExecutionStepTrackerFactory.CompletePendingRootTracker(app.Context);
            }
            catch (Exception ex) { AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString()); }
        }
        void Context_PreSendRequestHeaders(object sender, EventArgs e)
        {
            headersWritten = true;
        }
        void context_Error(object sender, EventArgs e)
        {
            try
            {
                // Nothing is recorded when the agent is disabled or has no manager.
                if (!Agent.Instance.IsAgentEnabled)
                {
                    return;
                }
                if (Agent.Instance.AgentManager == null)
                {
                   return;
                }
                HttpApplication httpApplication = sender as HttpApplication;
               
                if (httpApplication != null)
                {
                    Exception exception = httpApplication.Server.GetLastError();
                    if (exception != null)
                    {                       
                        ITransaction transaction = TransactionService.GetCurrentTransaction();   

                        InstrumentationFailureDetector.Observe(exception);

                        if (transaction == null)
                        {
                            // A transaction can be started here only before headers are sent; once
                            // they are, an error with no existing transaction is not recorded. A
                            // new transaction is named after the request URL at framework
                            // priority.
                            if(!headersWritten)
                            {
                                transaction = TransactionService.GetOrCreateTransaction(true);
                                transaction.TransactionMetaData.SetUpWebTransactionMetaData(httpApplication.Context);
                                string txnName = transaction.TransactionMetaData.HttpRequest.RequestUrl;
                                transaction.SetTransactionName(txnName, TransactionType.Web, TransactionNamePriority.Framework);
                                // In exporter mode, a new transaction that is not yet connected
                                // sends the agent's connect info first.
                                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService
                                    && !transaction.IsConnectedToExporter)
                                {
                                    ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                                }
                            }
                            else
                                return;
                        }
                        if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalErrorFormat("Exception captured.An Error occured during {1} request/response. {0}", exception.Message, httpApplication.Request.Url);
                        var errorTracker = transaction.CaptureError(exception);
                        int statusCode = (int)System.Net.HttpStatusCode.InternalServerError;
                        // After headers are sent the status stays 500. Before that, it is mapped
                        // from the exception; for example, an HttpException carrying 404 gives
                        // 404.
                        if (!headersWritten)
                        {
                           statusCode = GetHttpResponseCode(exception);
                        }    

                        // A dropped transaction is finished without setting the response code or
                        // ending the error tracker.
                        if (transaction.TransactionMetaData.IsDropped)
                        {
                            transaction.Finish();
                            return;
                        }

                        // The exception already attached to the current tracker is preferred;
                        // otherwise a model is built from the caught exception.
                        var error = transaction.CurrentTracker.Exception ?? new Util.Exceptions.ExceptionModel(exception, true);
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("ContextError with request; Error: {0}", error != null ? error.ExceptionType : "null");
                        if (transaction.TransactionMetaData.HttpRequest != null)
                            transaction.TransactionMetaData.HttpRequest.SetResponseCode(statusCode);
                        errorTracker.End(error);
                        transaction.End(true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Error event exception: {0}", ex.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// HttpException is checked first, so its own code wins. The remaining checks use is, so
        /// subclasses match too: ObjectDisposedException derives from InvalidOperationException and
        /// gives 409, and PlatformNotSupportedException gives 415. Anything unmatched, such as
        /// ArgumentException, gives 500.
        /// </summary>
        int GetHttpResponseCode(Exception e)
        {
            try
            {
                var httpExp = e as HttpException;
                if (httpExp != null)
                {
                    return httpExp.GetHttpCode();
                }

                if (e is UnauthorizedAccessException || e is AuthenticationException)
                {
                    //return HTTP Code 401 Unauthorized
                    return 401;
                }
                if (e is System.IO.PathTooLongException)
                {
                    //return HTTP Code 414 - Request URI too long
                    return 414;
                }

                if (e is System.NotImplementedException)
                {
                    //return HTTP Code 501 - Not implemented
                    return 501;
                }
                if (e is System.NotSupportedException)
                {
                    //return Unsupport media type
                    return 415;
                }
                if (e is System.InvalidOperationException)
                {
                    //return Conflict
                    return 409;
                }
                if (e is System.TimeoutException)
                {
                    //return Timeout
                    return 504;
                }
            }
            catch { }

            //default response.
            //return HTTP Code 500 - Internal server error
            return 500;
        }
    }

    class CalteRioHttpModuleFactory
    {
        /// <summary>
        /// Holds only the most recent module; each CreateModule call replaces it.
        /// </summary>
        IHttpModule module = null;

        public CalteRioHttpModuleFactory()
        {
        }
        internal void CreateModule(IJointPointSignature jointPointSignature)
        {
            module = new CalteRioAgentModule();
            // If ThisObject is not an HttpApplication, or has been collected, Init receives null,
            // logs a critical error and subscribes nothing.
            module.Init(jointPointSignature.ThisObject as HttpApplication);
        }
        public IAsyncResult BeginEventHandler(object sender, EventArgs e, AsyncCallback cb, object extraData)
        {
            return null;
        }

        public void EndEventHandler(IAsyncResult ar)
        { }

        private void MEHttpModuleFactory_BeginRequest(object sender, EventArgs e)
        {
            try
            {
                // Any failure, including a sender that is not an HttpApplication, is caught and
                // logged.
                if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("BeginRequest in ModleFactory {0}", (sender as HttpApplication).Context.Request.Url.ToString());
            }
            catch (Exception ex)
            {
                if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.ErrorFormat("Erro in ModleFactory {0}", ex.Message);
            }
        }
    }
}
