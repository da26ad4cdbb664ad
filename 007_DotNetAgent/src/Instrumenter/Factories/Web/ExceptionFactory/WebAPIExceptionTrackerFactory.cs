/*
 * Records ASP.NET Web API exceptions when FinishTracker is called for the exception filter's
 * OnExceptionAsync or the default exception handler's Handle. Both InvokeTracker overloads return
 * null, so all the work happens in FinishTracker. It reads the handler's context object by
 * reflection to get the response status code and then the context's Exception property.
 * CaptureError names the outermost frame outside the agent assemblies. When the status is 200, it
 * adds an ExceptionTracker and ends it. For any other status, it captures the error on the
 * transaction, sets the response code and ends the transaction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Web;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes;
using DotNetAgent.Transactions;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Trackers.ConnectionBuilders;

namespace DotNetAgent.Instrumenter.Factories.Web.ExceptionFactory
{
    [SecuritySafeCritical]
    public class WebAPIExceptionTrackerFactory
    {
        /// <summary>
        /// Both overloads return null without doing anything, so no tracker is created on entry;
        /// the work happens in FinishTracker with paramObj.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object paramObj, object methodName, object componentName)
        {
            return null;
        }
        [SecuritySafeCritical]
        public static object InvokeTracker(object paramObj, object methodName, object componentName)
        {
            return null;
        }
       

        /// <summary>
        /// Acts only for two method names, compared lower-cased, and ignores all others. For
        /// OnExceptionAsync the status comes from paramObj.Response.StatusCode. For Handle it comes
        /// from paramObj.Result.Response.StatusCode. A missing Response or Result means nothing is
        /// tracked.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName, object paramObj)
        {
            if (!Agent.Instance.IsAgentEnabled)
                return;
            if (Agent.Instance.AgentManager == null)
            {
                return;
            }
            if (paramObj == null)
                return;
            try
            {
                switch (methodName.ToString().ToLower())
                {
                    case "system.web.http.filters.exceptionfilterattribute.onexceptionasync":
                        {
                            object response = GetPropertyValue(paramObj, "Response");
                            if (response != null)
                            {
                                object httpCode = GetPropertyValue(response, "StatusCode");
                                // The status may be null when the StatusCode property is absent;
                                // CaptureError then keeps its default of 500.
                                TrackError(paramObj, httpCode);
                            }
                            break;
                        }
                    case "system.web.http.exceptionhandling.defaultexceptionhandler.handle":
                        {
                            object result = GetPropertyValue(paramObj, "Result");
                            if (result != null)
                            {
                                object response = GetPropertyValue(result, "Response");
                                if (response != null)
                                {
                                    object httpCode = GetPropertyValue(response, "StatusCode");
                                    TrackError(paramObj, httpCode);
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Gets the value of the property from the object
        /// </summary>
        /// <param name="typeObj"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        [SecuritySafeCritical]
        private static object GetPropertyValue(object typeObj, string propertyName)
        {
            // A null typeObj throws inside the try and is logged. A missing property or a failing
            // getter also leaves the result null.
            object result = null;
            try
            {
                PropertyInfo property = typeObj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (property != null)
                {
                    result = property.GetValue(typeObj, null);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("EX: {0}", e.ToString());
            }
            return result;
        }
        /// <summary>
        /// Reads only paramObj's public Exception property. A missing property or a null value
        /// tracks nothing. A value that is not an Exception reaches CaptureError as null, and
        /// CaptureError ignores it. The component name is always "EXCEPTION".
        /// </summary>
        [SecuritySafeCritical]
        private static void TrackError(object paramObj, object statusCode)
        {
            try
            {
                if (paramObj != null)
                {
                    object exception = null;
                    if (paramObj.GetType().GetProperty("Exception", BindingFlags.Instance | BindingFlags.Public) != null)
                    {
                        exception = paramObj.GetType().GetProperty("Exception", BindingFlags.Instance | BindingFlags.Public).GetValue(paramObj, null);
                        if (exception != null)
                        {
                            CaptureError(exception as System.Exception, statusCode, "EXCEPTION");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
        }
        /// <summary>
        /// Needs a current transaction that is not dropped. The signature takes the class and
        /// method of GetTopOfStack's frame, or empty strings when there is none. With status 200,
        /// only an ExceptionTracker is recorded and ended, and the transaction keeps running. Any
        /// other status captures the error on the transaction, sets the response code and ends the
        /// transaction.
        /// </summary>
        [SecuritySafeCritical]
        private static void CaptureError(Exception exception, object statusCode,object componentName)
        {
            try
            {
                if (exception != null)
                {
                    ITransaction currentTran = TransactionService.GetCurrentTransaction();
                    // Runs before the transaction checks, so every non-null exception is observed
                    // even when no transaction is tracked.
                    InstrumentationFailureDetector.Observe(exception);
                    if (currentTran == null)
                        return;
                    if (currentTran.TransactionMetaData.IsDropped)
                        return;
                    if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalErrorFormat("Exception captured. {0}", exception.Message);
                    StackFrame stackFrame = GetTopOfStack(exception);
                    string className = string.Empty;
                    string methodName = string.Empty;
                    if (stackFrame != null)
                    {
                        className = stackFrame.GetMethod().DeclaringType.Name;
                        methodName = stackFrame.GetMethod().Name;
                    }
                    IJointPointSignature jointPointSignature = new JointPointSignature(className,
                        methodName.ToString(), className.ToString(),componentName.ToString());

                    ExceptionModel expModel = new ExceptionModel(exception, true);
                    // Stays 500 when no status was found. A status that Convert.ToInt32 cannot
                    // convert falls back to the mapping by exception type. For example, an
                    // HttpStatusCode value of NotFound converts to 404.
                    int httpCode = 500;
                    if (statusCode != null)
                    {
                        try
                        {
                            httpCode = Convert.ToInt32(statusCode);
                        }
                        catch
                        {
                            httpCode = GetHttpResponseCode(exception);                            
                        }
                    }

                if (httpCode == 200)
                {
                        ExceptionTracker exceptionTracker = new ExceptionTracker(currentTran as ITransactionTrackerState, jointPointSignature, null, expModel);
                        exceptionTracker.End();
                }
                else
                {

                        // ex is used only in the debug log line below; the current tracker's own
                        // exception takes precedence over a new model.
                        IException ex = currentTran.CurrentTracker.Exception ?? new ExceptionModel(exception, true);
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("ContextError with request; Error: {0}", (ex != null ? ex.ExceptionType : "null"));
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("ResponseStatusCode: {0}", httpCode);
                    // The error is captured and the response code set before End(false), so both
                    // are on the transaction when it ends.
                    currentTran.CaptureError(exception);
                    currentTran.TransactionMetaData.HttpRequest.SetResponseCode(httpCode);
                    currentTran.End(false);
                    
                }
                    }
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled)
                {
                    AgentLogger.Instance.Log.ErrorFormat("ex: {0}", e.ToString());
                }
            }
        }
        /// <summary>
        /// HttpException gives its own code. UnauthorizedAccessException or AuthenticationException
        /// gives 401, PathTooLongException gives 414, and InvalidOperationException gives 405.
        /// Anything else, or a failure, gives 500. Derived types take their base's mapping; for
        /// example, ObjectDisposedException derives from InvalidOperationException and gives 405.
        /// </summary>
        [SecuritySafeCritical]
        private static int GetHttpResponseCode(Exception e)
        {
            try
            {
                if (e is HttpException)
                {
                    HttpException hexp = e as HttpException;
                    return hexp.GetHttpCode();
                }
                else if (e is UnauthorizedAccessException || e is AuthenticationException)
                {
                    return 401;
                }
                else if (e is PathTooLongException)
                {
                    return 414;
                }
                else if (e is InvalidOperationException)
                {
                    return 405;
                }
            }
            catch
            {

            }
            return 500;
        }
        /// <summary>
        /// For a null exception, the current thread's stack is used instead. Frames from assemblies
        /// whose names contain DotNetAgent, Instrumenter, JSONAdaptor or Hardcodet are skipped, and
        /// the first other frame ends the walk.
        /// </summary>
        [SecuritySafeCritical]
        private static StackFrame GetTopOfStack(Exception lastException)
        {
            StackTrace trace = null;
            if (lastException != null)
                trace = new StackTrace(lastException);
            else
                trace = new StackTrace();
            StackFrame stackFrame = null;
            // Walks from the highest index, the frame nearest the catch, toward the throw site. If
            // every frame is skipped, frame 0 is returned; with no frames at all, the result is
            // null.
            for (int i = trace.FrameCount - 1; i >= 0; i--)
            {
                stackFrame = trace.GetFrame(i);
                MethodBase method = stackFrame.GetMethod();
                if (method.Module.Assembly.FullName.Contains("DotNetAgent"))
                {
                    continue;
                }
                else if (method.Module.Assembly.FullName.Contains("Instrumenter") || method.Module.Assembly.FullName.Contains("JSONAdaptor") || method.Module.Assembly.FullName.Contains("Hardcodet"))
                {
                    continue;
                }
                else
                {
                    break;
                }
            }
            return stackFrame;
        }

    }


}
