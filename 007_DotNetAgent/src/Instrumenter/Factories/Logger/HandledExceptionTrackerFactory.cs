/*
 * Turns caught exceptions and logged errors into exception trackers on the current transaction.
 * Each public InvokeTracker overload picks an exception or a message out of its arguments in its
 * own way. NLog write calls also get filtered by level, and may first get the transaction id
 * written into their message. Most overloads then go through PrivateInvokeTracker, which builds an
 * ExceptionModel. HandleException and the three-argument InvokeTracker build the model themselves
 * and call StartSequence directly. StartSequence attaches an ExceptionTracker with a
 * HANDLED_EXCEPTIONS signature and ends it at once, so FinishTracker has nothing to do.
 */
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Transactions;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Util.StackTraces;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Instrumenter.Factories.Logger
{
    [SecuritySafeCritical]
    public class HandledExceptionTrackerFactory
    {
        /// <summary>
        /// WARNING and FATAL are the level strings handed to ExceptionModel as its context
        /// argument; the NLog "error" level also maps to FATAL.
        /// </summary>
        private static String WARNING = "warning";
        private static String FATAL = "fatal";
        /// <summary>
        /// Used as the class and type name of the signature, and as the type of a message-only
        /// model, when no target object exists.
        /// </summary>
        private static String SYSTEM_EXCEPTION = "System.Exception";
        /// <summary>
        /// Names the trap point from GetTopOfStack as "DeclaringType.Method", or "Exception" when
        /// no frame is found, and tracks the exception at FATAL level. For example, a chosen frame
        /// in OrderService.Save gives "OrderService.Save". Any failure is logged with its message,
        /// stack and Data key count and then swallowed.
        /// </summary>
        [SecuritySafeCritical]
        public static void HandleException(Exception exception)
        {
            try
            {
                ExceptionModel expModel = null;
                string trapMethodName = string.Empty;
                if (exception != null)
                {
                    StackFrame stackFrame = GetTopOfStack(exception);
                    if (stackFrame != null)
                    {
                        trapMethodName = string.Format("{0}.{1}", stackFrame.GetMethod().DeclaringType.Name, stackFrame.GetMethod().Name);
                    }
                    else
                    {
                        trapMethodName = "Exception";
                    }

                    expModel = new ExceptionModel(exception, FATAL, true);
                    // The exception itself is passed as the target, so StartSequence uses its
                    // runtime type's full name as the class and type.
                    StartSequence(exception, trapMethodName, expModel);
                }
            }

            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }



        }
        /// <summary>
        /// Handles a hook that gets only the target. If the target is an Exception it becomes the
        /// model, with the context string as its level. Otherwise expModel stays null and
        /// StartSequence returns without tracking. Here the agent check and StartSequence run
        /// outside the try, unlike the other overloads.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object methodName, Object context)
        {
            if (!Agent.Instance.IsAgentEnabled) return null;
            ExceptionModel expModel = null;
            try
            {
                if (thisObj != null)
                {
                    string contextStr = context == null ? string.Empty : context.ToString();
                    if (thisObj is Exception)
                    {
                        expModel = new ExceptionModel(thisObj as Exception, contextStr, true);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception: {0}", e.Message);
            }
            // Convert.ToString turns a null method name into an empty string instead of throwing.
            return StartSequence(thisObj, Convert.ToString(methodName), expModel);
        }

        /// <summary>
        /// Chooses what to track in this order: param if it is an Exception, else the target if it
        /// is one, else param's public instance Exception property, else param's text if it is a
        /// string. For example, param "Timeout" with a plain target gives a message model typed by
        /// the target's class. A null param leaves both ex and msg empty, so nothing is tracked.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object param, Object methodName, Object context)
        {
            object result = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                object ex = null;
                string msg = string.Empty;
                if (param != null)
                {
                    if (param is Exception)
                    {
                        ex = param;
                    }
                    else if (thisObj is Exception)
                    {
                        ex = thisObj;
                    }
                    else if (param.GetType().GetProperty("Exception", BindingFlags.Instance | BindingFlags.Public) != null)
                    {
                        ex = param.GetType().GetProperty("Exception", BindingFlags.Instance | BindingFlags.Public).GetValue(param, null);
                    }
                    else if (param is String)
                    {
                        msg = param.ToString();
                    }
                }
                // "as Exception" gives null when the reflected value is not an Exception; with msg
                // still empty, PrivateInvokeTracker creates nothing and returns null.
                result = PrivateInvokeTracker(thisObj, Convert.ToString(methodName), ex as Exception, msg, context);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
            return result;
        }

        /// <summary>
        /// Reads a public instance property by name. It returns null for a null object or a missing
        /// property. It also returns null when the getter throws, and that failure is logged.
        /// </summary>
        private static object GetValue(object obj, string propertyName)
        {
            object result = null;
            try
            {
                if (obj != null)
                {
                    PropertyInfo prop = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
                    if (prop != null)
                        result = prop.GetValue(obj, null);
                }

            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return result;
        }

        /// <summary>
        /// For NLog's LoggerImpl.Write, logEvent is read by reflection. The event's Level picks
        /// FATAL or WARNING, and other levels or a missing level return null. The event's Exception
        /// or Message is then tracked with no target object. Any other method name tracks param1
        /// when it is an Exception, with the context as the level. A null methodName throws on
        /// ToString, is logged, and gives null.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object param1, Object logEvent, Object param3, Object methodName, Object context)
        {
            object result = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                string logLevel = FATAL;
                string msg = string.Empty;
                Exception ex = null;
                if (methodName.ToString() == "NLog.LoggerImpl.Write")
                {
                    // The transaction id is added before the level check, so it is written into
                    // events at every level, including ones that are then ignored.
                    if (Agent.Instance.ConfigManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().LogContextTrackingEnabled)
                    {
                        AddTraceIdWithNLog(logEvent);
                    }

                    object level = GetValue(logEvent, "Level");
                    if (level != null)
                    {
                        // The level is compared lower-cased. For example, "Warn" becomes "warn"
                        // and maps to WARNING, while "Info" hits the default and returns null
                        // without tracking.
                        switch (level.ToString().ToLower())
                        {
                            case "error":
                                logLevel = HandledExceptionTrackerFactory.FATAL;
                                break;
                            case "fatal":
                                logLevel = HandledExceptionTrackerFactory.FATAL;
                                break;
                            case "warn":
                                logLevel = HandledExceptionTrackerFactory.WARNING;
                                break;
                            default:
                                return null;

                        }
                    }
                    else
                        return null;

                    object exception = GetValue(logEvent, "Exception");
                    if (exception != null)
                        ex = exception as Exception;

                    object message = GetValue(logEvent, "Message");
                    if (message != null)
                        msg = message.ToString();

                    // With a null target, StartSequence uses the System.Exception names. An event
                    // that has only a message gets a message model with a StackTraceModel in
                    // PrivateInvokeTracker.
                    result = PrivateInvokeTracker(null, Convert.ToString(methodName), ex, msg, logLevel);
                }
                else
                {
                    // No message is passed here, so a param1 that is not an Exception leads to
                    // nothing being tracked.
                    result = PrivateInvokeTracker(thisObj, Convert.ToString(methodName), param1 as Exception, string.Empty, context);
                }

            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
            return result;
        }
        /// <summary>
        /// Rewrites the event's "_message" field to "transactionId | message", only when a current
        /// transaction exists and is not dropped. For example, id abc and message "Saved" become
        /// "abc | Saved". A missing field or a null message leaves the event unchanged.
        /// </summary>
        [SecuritySafeCritical]
        private static void AddTraceIdWithNLog(object logEvent)
        {
            try
            {
                ITransaction currentTran = TransactionService.GetCurrentTransaction();
                if (currentTran == null)
                    return;
                if (currentTran.TransactionMetaData.IsDropped)
                    return;
                FieldInfo info = logEvent.GetType().
                                         GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null)
                {
                    object msg = info.GetValue(logEvent);
                    if (msg != null)
                    {
                        info.SetValue(logEvent, string.Format("{0} | {1}", currentTran.TransactionMetaData.TransactionId, msg));
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Only param2 is considered, and only when it is an Exception; param1 is never read and
        /// there is no message path.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object param1, Object param2, Object methodName, Object context)
        {
            object result = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                result = PrivateInvokeTracker(thisObj, Convert.ToString(methodName), param2 as Exception, string.Empty, context);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
            return result;
        }
        /// <summary>
        /// Builds the model passed to StartSequence. An exception gives an exception-based model
        /// with the context as level. Failing that, a non-empty message gives a message model typed
        /// by the target's full type name, or System.Exception, with a StackTraceModel(30). With
        /// neither, nothing is tracked and null is returned.
        /// </summary>
        [SecuritySafeCritical]
        private static object PrivateInvokeTracker(Object thisObj, string methodName, Exception exception, string errorMessage, object context)
        {
            object result = null;
            try
            {
                string contextStr = context == null ? string.Empty : context.ToString();
                ExceptionModel expModel = null;
                if (exception != null)
                {
                    expModel = new ExceptionModel(exception, contextStr, true);
                }
                else if (!string.IsNullOrEmpty(errorMessage))
                {
                    StackTraceModel expStackTraceModel = new StackTraceModel(30);
                    expModel = new ExceptionModel(errorMessage, (thisObj == null ? SYSTEM_EXCEPTION : thisObj.GetType().FullName),
                        contextStr, expStackTraceModel);
                }

                if (expModel != null) result = StartSequence(thisObj, methodName, expModel);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);
            }
            return result;
        }

        /// <summary>
        /// Records only inside a current transaction that is not dropped. It also skips when the
        /// current tracker is already an ExceptionTracker, so exception trackers are not stacked on
        /// one another. The signature's category is HANDLED_EXCEPTIONS. result is never assigned,
        /// so the method returns null on every path.
        /// </summary>
        [SecuritySafeCritical]
        private static object StartSequence(Object thisObj, string methodName, IException ex)
        {
            object result = null;
            if (ex != null)
            {
                ITransaction transaction = TransactionService.GetCurrentTransaction();
                if (transaction == null)
                    return null;
                if (transaction.TransactionMetaData.IsDropped)
                    return null;
                ITracker currentTracker = transaction.CurrentTracker;
                if (currentTracker != null)
                {
                    if (currentTracker is ExceptionTracker)
                    {
                        return null;
                    }
                }
                IJointPointSignature jointPointSignature = null;
                if (thisObj == null)
                {
                    jointPointSignature = new JointPointSignature(SYSTEM_EXCEPTION,
                    Convert.ToString(methodName), SYSTEM_EXCEPTION, "HANDLED_EXCEPTIONS");
                }
                else
                {
                    jointPointSignature = new JointPointSignature(thisObj,
                                   Convert.ToString(methodName), thisObj.GetType().FullName, "HANDLED_EXCEPTIONS");
                }
                ExceptionTracker exceptionTracker = new ExceptionTracker(transaction as ITransactionTrackerState, jointPointSignature, null, ex);
                exceptionTracker.SetConnectionInfoBuilder(new ExceptionConnBuilder(jointPointSignature));
                // The tracker is ended right after it is built, so the handled exception is
                // recorded immediately; FinishTracker in this class is empty.
                exceptionTracker.End();

            }
            return result;
        }
        /// <summary>
        /// Empty, because StartSequence already ends each tracker it creates.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {

        }
        /// <summary>
        /// Walks the exception's frames from the highest index, the frame nearest the catch, down
        /// toward the throw site at index 0. It skips frames from assemblies whose full name
        /// contains DotNetAgent, Evsavo, DotNetCoreAgent, Instrumenter, JSONAdaptor or Hardcodet,
        /// and stops at the first other frame. A failure in the outer try returns whatever frame
        /// had been reached, or null.
        /// </summary>
        private static StackFrame GetTopOfStack(Exception lastException)
        {
            StackFrame result = null;
            try
            {
                System.Diagnostics.StackTrace trace = null;
                if (lastException != null)
                    trace = new System.Diagnostics.StackTrace(lastException, true);
                else
                    return null;
                for (int i = trace.GetFrames().Length - 1; i >= 0; i--)
                {
                    try
                    {
                        StackFrame stackFrame = trace.GetFrames()[i];
                        // result is assigned before the checks, so if every frame is skipped, the
                        // last frame visited (index 0) is returned.
                        result = stackFrame;
                        if (stackFrame == null)
                            continue;
                        MethodBase method = stackFrame.GetMethod();
                        if (method == null)
                            continue;
                        if (method.Module.Assembly.FullName.Contains("DotNetAgent"))
                        {
                            continue;
                        }
                        else if (method.Module.Assembly.FullName.Contains("Evsavo"))
                        {
                            continue;
                        }
                        else if (method.Module.Assembly.FullName.Contains("DotNetCoreAgent"))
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
                    catch { }
                }
            }
            catch
            { }
            return result;
        }
    }
}
