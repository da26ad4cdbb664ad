/*
 * Turns values passed to instrumented logging calls into handled-exception trackers on the current
 * transaction. The public InvokeTracker overloads accept either an Exception or a string message.
 * PrivateInvokeTracker normalizes the severity label and builds an ExceptionModel. StartSequence
 * then attaches an ExceptionTracker to the current non-dropped transaction and ends it at once.
 * Because StartSequence returns null on every path, every entry point returns null.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Runtime.CompilerServices;
using System.Reflection;

using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.Transactions;
using DotNetAgent.Trackers;
using DotNetAgent.Util.StackTraces;

using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Trackers.Exceptions;

namespace DotNetAgent.Instrumenter.Factories.Exceptions
{
    public class CustomLoggerTrackerFactory
    {
        /// <summary>
        /// Used as the type label, and in StartSequence as the signature target, when there is no
        /// target object.
        /// </summary>
        private static string SYSTEM_EXCEPTION = "System.Exception";
        /// <summary>
        /// Overload for calls with no target object; it forwards null as thisObj.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object param, object methodName, object context)
        {
            object tracker = null;
            try
            {
                tracker = InvokeTracker(null, param, methodName, context);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param, object methodName, object context)
        {
            object tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return null;
                Exception exception = null;
                // An Exception param also serves as the signature target when thisObj is null, so
                // its runtime type names the signature. A param that is neither an Exception nor a
                // string, or is null, yields nothing.
                if(param != null && typeof(Exception).IsAssignableFrom(param.GetType()))
                {
                    exception = param as Exception;
                    tracker = PrivateInvokeTracker(thisObj == null ? param : thisObj, Convert.ToString(methodName), exception, string.Empty, context);
                }
                else if (param != null && typeof(string).IsAssignableFrom(param.GetType()))
                {
                    // A string message keeps thisObj as given; if it is null, the type label falls
                    // back to System.Exception.
                    tracker = PrivateInvokeTracker(thisObj, Convert.ToString(methodName), null, param.ToString(), context);
                }
            }
            catch (NullReferenceException ne)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Probably the Loaded param must be a primitive type which is not boxed...: {0}", ne.ToString());
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        private static object PrivateInvokeTracker(object thisObj, string methodName, Exception exception, string exceptionMessage, object context)
        {
            object tracker = null;
            try
            {
                // Any context other than fatal or warning, null included, becomes fatal; for
                // example, a context of error is recorded as fatal.
                string loggerType = context == null ? string.Empty : context.ToString();
                if (loggerType != "fatal" && loggerType != "warning")
                    loggerType = "fatal";

                DotNetAgent.Util.Exceptions.ExceptionModel exceptionModel = null;
                if (exception != null)
                {
                    // The exception is also passed to InstrumentationFailureDetector.Observe
                    // before the tracker is started.
                    exceptionModel = new DotNetAgent.Util.Exceptions.ExceptionModel(exception, loggerType, true);
                    InstrumentationFailureDetector.Observe(exception);
                }
                else if (!string.IsNullOrEmpty(exceptionMessage))
                {
                    // For a bare message, a new StackTraceModel is built with 30 as its argument,
                    // and the type label is thisObj's full type name, or System.Exception when
                    // thisObj is null.
                    StackTraceModel stackTraceModel = new StackTraceModel(30);
                    exceptionModel = new DotNetAgent.Util.Exceptions.ExceptionModel(exceptionMessage, thisObj == null ? SYSTEM_EXCEPTION : thisObj.GetType().FullName, loggerType, stackTraceModel);
                }
                else
                {
                    AgentLogger.Instance.Log.Debug("Exception object or message not found in logger factory.");
                    return null;
                }
                if (exceptionModel != null)
                    tracker = StartSequence(thisObj, methodName, exceptionModel);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// Needs a current, non-dropped transaction and skips when the current tracker is already
        /// an ExceptionTracker; unlike the SQL exception factory, having no current tracker does
        /// not stop it.
        /// </summary>
        [SecuritySafeCritical]
        private static object StartSequence(object thisObj, string methodName, IException ex)
        {
            try
            {
                if (ex != null)
                {
                    ITransaction sequence = TransactionService.GetCurrentTransaction();
                    if (sequence == null)
                        return null;
                    if (sequence.TransactionMetaData.IsDropped) return null;
                    ITracker currentTracker = sequence.CurrentTracker;
                    if (currentTracker != null && currentTracker as ExceptionTracker != null)
                    {
                        return null;//ignore HandledException tracker - for now...
                    }

                    IJointPointSignature jointPointSignature = null;
                    if (thisObj == null)
                    {
                        jointPointSignature = new JointPointSignature(SYSTEM_EXCEPTION, Convert.ToString(methodName), SYSTEM_EXCEPTION, "HANDLED_EXCEPTIONS");
                    }
                    else
                    {
                        jointPointSignature = new JointPointSignature(thisObj, Convert.ToString(methodName), thisObj.GetType().FullName, "HANDLED_EXCEPTIONS");
                    }
                    // The tracker is ended straight after its connection builder is attached,
                    // within this call.
                    ExceptionTracker exTracker = new ExceptionTracker(sequence as ITransactionTrackerState, jointPointSignature, null, ex);
                    exTracker.SetConnectionInfoBuilder(new Trackers.ConnectionBuilders.ExceptionConnBuilder(jointPointSignature));
                    exTracker.End();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            // Returns null on every path, including after a tracker has been created and ended.
            return null;
        }
    }
}
