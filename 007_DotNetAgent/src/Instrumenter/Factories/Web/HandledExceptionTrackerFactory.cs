/*
 * Turns exceptions and error-level log calls reported by instrumented methods into exception
 * trackers on the calling flow's current sequence. The public InvokeTracker overloads are chosen
 * by argument count. Each pulls an Exception or a message out of its arguments and passes it to
 * PrivateInvokeTracker, which builds an ExceptionModel; HandleException builds its model itself.
 * Every path ends in StartSequence, which does nothing without a current sequence or when an
 * ExceptionTracker is already current. Otherwise it starts, counts and finishes a tracker under
 * the "HANDLED_EXCEPTIONS" category. Failures are logged and swallowed so the instrumented code
 * keeps running.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Sequences;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Util.StackTraces;
using WelreRel.DotNetAgent.Logging;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    [SecuritySafeCritical]
    public class HandledExceptionTrackerFactory
    {
        /// <summary>
        /// Severity labels. HandleException and the NLog path pass them where the other paths pass
        /// the context text, so they end up as the model's source.
        /// </summary>
        private static string WARNING = "warning";
        private static string FATAL = "fatal";
        /// <summary>
        /// Used as both the class name and the type name when there is no instance object to take
        /// them from.
        /// </summary>
        private static string SYSTEM_EXCEPTION = "System.Exception";

        #region TrackException
        /// <summary>
        /// Records a reported exception under a method name of the form "DeclaringType.Method",
        /// taken from the outermost stack frame outside the agent's own assemblies; a frame in
        /// OrderService.Save, for example, gives "OrderService.Save". The exception object itself
        /// is passed as thisObj, so the signature carries its runtime type name. Unlike the
        /// InvokeTracker overloads it does not check whether the agent is enabled; StartSequence
        /// still skips when no sequence is current.
        /// </summary>
        [SecuritySafeCritical]
        public static void HandleException(Exception exception)
        {
            try
            {
                ExceptionModel exceptionModel = null;
                string exceptionOrigin = string.Empty;

                if (exception != null)
                {
                    var originStack = GetTopOfStack(exception);
                    if (originStack != null)
                    {
                        exceptionOrigin = string.Format("{0}.{1}", originStack.GetMethod().DeclaringType.Name, originStack.GetMethod().Name);
                    }

                    exceptionModel = new ExceptionModel(exception, FATAL, true);
                    StartSequence(exception, exceptionOrigin, exceptionModel);
                }
            }
            catch (Exception e)
            {
                // Logs the message, the stack trace and the number of Data entries; the exception
                // is not rethrown.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}",e.Message, e.StackTrace.ToString(),e.Data.Keys.Count);
            }
        }

        /// <summary>
        /// Two-argument form: thisObj is either the exception itself or an object exposing a public
        /// ExceptionType property. For the latter, the recorded type name is the FullName of the
        /// property value's runtime type, and the message is empty. When thisObj is null or fits
        /// neither form, the model stays null and StartSequence returns without recording.
        /// </summary>
        [SecuritySafeCritical]
        public static void InvokeTracker(object thisObj, object methodName, object context)
        {
            if (!DotNetAgent.Instance.IsAgentEnabled)
                return;

            ExceptionModel exceptionModel = null;
            try
            {
                if (thisObj != null)
                {
                    string source = context == null ? string.Empty : context.ToString();
                    if (thisObj is Exception)
                    {
                        exceptionModel = new ExceptionModel(thisObj as Exception, source,  true);
                    }
                    else
                    {
                        PropertyInfo pi = null;
                        object type = null;

                        pi = thisObj.GetType().GetProperty("ExceptionType", BindingFlags.Instance | BindingFlags.Public);
                        if (pi != null)
                            type = pi.GetValue(thisObj, null);

                        if (type != null)
                        {
                            exceptionModel = new ExceptionModel(string.Empty, type.GetType().FullName, source);
                        } 
                    }
                }        
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception: {0}",e.Message);
            }

            // Kept in its own try so that a failure in StartSequence is logged separately; a model
            // left null by the block above makes this call a no-op.
            try
            {
                StartSequence(thisObj, Convert.ToString(methodName), exceptionModel);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception: {0}",e.Message);
            }
        }
        
        /// <summary>
        /// Picks the exception in this order: param if it is an Exception, else thisObj if it is an
        /// Exception, else the value of param's public Exception property, else param as a message
        /// if it is a string. A null param skips all of these, even when thisObj is an Exception. A
        /// property value that is not an Exception is dropped by the cast below, which leaves
        /// nothing to record.
        /// </summary>
        [SecuritySafeCritical]
        public static void InvokeTracker(object thisObj, object param, object methodName, object context)
        {
            try
            {
                if (!DotNetAgent.Instance.IsAgentEnabled)
                    return;

                object exception = null;
                string errorMessage = string.Empty;
                if (param != null)
                {
                    if (param is Exception)
                    {
                        exception = param;
                    }
                    else if (thisObj is Exception)
                    {
                        exception = thisObj;
                    }
                    else if (param.GetType().GetProperty("Exception", BindingFlags.Instance | BindingFlags.Public) != null)
                    {
                        exception = param.GetType().GetProperty("Exception", BindingFlags.Instance | BindingFlags.Public).GetValue(param, null);
                    }
                    else if (param is string)
                    {
                        errorMessage = param.ToString();
                    }
                }
                PrivateInvokeTracker(thisObj, Convert.ToString(methodName), exception as Exception, errorMessage, context);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}",e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
        }
        
        /// <summary>
        /// Reads a public instance property by name through reflection. Returns null when obj is
        /// null, when the property does not exist or when its getter throws; a throw is logged at
        /// error level rather than critical.
        /// </summary>
        private static object GetValue(object obj, string propertyName)
        {
            object value = null;
            try
            {
                if (obj != null)
                {
                    PropertyInfo prop = obj.GetType().GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
                    if (prop != null)
                        value = prop.GetValue(obj, null);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return value;
        }

        /// <summary>
        /// Six-argument form. For NLog.LoggerImpl.Write, param2 is treated as the log event: its
        /// Level, Exception and Message properties are read, and thisObj is replaced by null so the
        /// signature uses System.Exception. Any other method name records param1 if it is an
        /// Exception and ignores param2 and param3.
        /// </summary>
        [SecuritySafeCritical]
        public static void InvokeTracker(object thisObj, object param1, object param2, object param3, object methodName, object context)
        {
            try
            {
                if (!DotNetAgent.Instance.IsAgentEnabled)
                    return;

                string level = FATAL;
                string errorMessage = string.Empty;
                Exception exception = null;
                // methodName must be non-null here; a null makes ToString throw, and the outer
                // catch logs it.
                if (methodName.ToString() == "NLog.LoggerImpl.Write")
                {
                    var serverityLevel = GetValue(param2, "Level");
                    if (serverityLevel != null)
                    {
                        // The level text is lower-cased before matching, so "Warn" becomes "warn"
                        // and maps to "warning", while "Error" and "Fatal" both map to "fatal".
                        // Any other level, such as "Info", returns without recording, and so does
                        // a missing Level.
                        switch (serverityLevel.ToString().ToLower())
                        {
                            case "error":
                                level = FATAL;
                                break;
                            case "fatal":
                                level = FATAL;
                                break;
                            case "warn":
                                level = WARNING;
                                break;
                            default:
                                return;
                        }
                    }
                    else
                        return;

                    var ex = GetValue(param2, "Exception");
                    if (ex != null)
                        exception = ex as Exception;

                    var message = GetValue(param2, "Message");
                    if (message != null)
                        errorMessage = message.ToString();

                    // The level string goes in as context, so it becomes the model's source. With
                    // neither an Exception nor a message, PrivateInvokeTracker records nothing.
                    PrivateInvokeTracker(null, Convert.ToString(methodName), exception, errorMessage, level);
                }
                else
                {
                    PrivateInvokeTracker(thisObj, Convert.ToString(methodName), param1 as Exception, string.Empty, context);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}",e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
        }

        /// <summary>
        /// Five-argument form: only param2 is inspected, and only when it is an Exception; param1
        /// is ignored.
        /// </summary>
        [SecuritySafeCritical]
        public static void InvokeTracker(object thisObj, object param1, object param2, object methodName, object context)
        {
            try
            {
                if (!DotNetAgent.Instance.IsAgentEnabled)
                    return;

                PrivateInvokeTracker(thisObj, Convert.ToString(methodName), param2 as Exception, string.Empty, context);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}",e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
        }
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Prefers a real Exception. Without one, a non-empty message becomes a model with a
        /// StackTraceModel created here and a type name taken from thisObj's runtime type, or
        /// System.Exception when thisObj is null. With neither, nothing is started.
        /// </summary>
        [SecuritySafeCritical]
        private static void PrivateInvokeTracker(object thisObj, string methodName, Exception exception, string errorMessage, object context)
        {
            try
            {
                var source = context == null ? string.Empty : context.ToString();
                ExceptionModel exceptionModel = null;
                if (exception != null)
                {
                    exceptionModel = new ExceptionModel(exception, source,false);
                }
                else if (!String.IsNullOrEmpty(errorMessage))
                {
                    var stackTrace = new StackTraceModel(30);
                    exceptionModel = new ExceptionModel(errorMessage, thisObj == null ? SYSTEM_EXCEPTION : thisObj.GetType().FullName, source,  stackTrace);
                }

                if(exceptionModel != null)
                    StartSequence(thisObj, methodName, exceptionModel);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}",e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
        }

        #endregion
        
        #region MethodCalls
        
        /// <summary>
        /// Attaches one exception tracker to the current sequence. Returns early when ex is null,
        /// when the calling flow has no current sequence, or when the current tracker is already an
        /// ExceptionTracker, so exception trackers are not started under one another. Otherwise it
        /// builds a HANDLED_EXCEPTIONS signature and starts the tracker with a connection builder
        /// over that signature. It then adds the exception type to the sequence's exception count
        /// and finishes a tracker within the same call.
        /// </summary>
        [SecuritySafeCritical]
        private static void StartSequence(object thisObj, string methodName, IException ex)
        {
            if (ex != null)
            {
                ISequence currentSeq = Sequences.Sequence.CurrentSequence;
                if (currentSeq == null)
                {
                    return;
                }

                var tracker = currentSeq.CurrentTracker;
                if (tracker != null && tracker is ExceptionTracker)
                {
                    return;
                }

                IJointPointSignature jps = null;
                
                // Without an instance, System.Exception fills both the class and the type
                // positions; otherwise the object and its runtime type name are used.
                if (thisObj == null)
                {
                    jps = new JointPointSignature(SYSTEM_EXCEPTION, Convert.ToString(methodName), SYSTEM_EXCEPTION, "HANDLED_EXCEPTIONS");
                }
                else
                {
                    jps = new JointPointSignature(thisObj, Convert.ToString(methodName), thisObj.GetType().FullName, "HANDLED_EXCEPTIONS");
                }
                
                var exceptionTracker = new ExceptionTracker(currentSeq, jps, null, ex);
                exceptionTracker.SetConnectionInfoBuilder(new ExceptionConnBuilder(jps));
                currentSeq.StartTracker(exceptionTracker, DotNetAgent.Instance.AgentManager.TrackerFactory, DotNetAgent.Instance,false);
                currentSeq.RecordExceptionCount(ex.ExceptionType);

                // The finish call is given the sequence's TrackerAtStart rather than
                // exceptionTracker.
                currentSeq.FinishTracker(currentSeq.TrackerAtStart, DotNetAgent.Instance);
            }
        }
        
        [SecuritySafeCritical]
        public static void FinishTracker(object dummy)
        {
        }

        [SecuritySafeCritical]
        public static void FinishTracker()
        {
        }

        #endregion

        /// <summary>
        /// Walks the exception's frames from the highest index down to frame 0 and returns the
        /// first frame whose assembly full name contains none of the listed substrings. With frames
        /// [0] App.Load, [1] App.Get and [2] an agent frame, the walk skips [2] and returns
        /// App.Get. If every frame matches a substring, frame 0 is returned; an empty frame array
        /// leaves null.
        /// </summary>
        private static StackFrame GetTopOfStack(Exception lastException)
        {
            
            StackTrace st=null;
            if(lastException != null)
                st = new StackTrace(lastException, true);
            else
                return null;

            StackFrame sFrame = null;

            for (int i = st.GetFrames().Length - 1; i >= 0; --i)
            {
                sFrame = st.GetFrames()[i];
                var method = sFrame.GetMethod();

                if (!method.Module.Assembly.FullName.Contains("DotNetAgent") &&
                    !method.Module.Assembly.FullName.Contains("Evsavo") &&
                    !method.Module.Assembly.FullName.Contains("DotNetCoreAgent") &&
                    !method.Module.Assembly.FullName.Contains("Instrumenter") &&
                    !method.Module.Assembly.FullName.Contains("JSONAdaptor") &&
                    !method.Module.Assembly.FullName.Contains("Hardcodet"))
                    break;
            }
            return sFrame;
        }
    }
}
