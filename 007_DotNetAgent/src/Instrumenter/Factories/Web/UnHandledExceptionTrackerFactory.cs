/*
 * Records an exception that ends a request. When the agent is enabled and a sequence is current,
 * it adds an exception tracker and sets the HTTP status code on the root tracker if that root is
 * an HTTP tracker. It then finishes the whole sequence as errored. The origin class and method
 * come from the outermost stack frame outside the agent's assemblies, found the same way as for
 * handled exceptions. Failures are logged and swallowed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Util.Exceptions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class UnHandledExceptionTrackerFactory
    {
        /// <summary>
        /// statusCode is applied only when the sequence's root tracker implements IHttpTracker.
        /// Each guard returns silently; only after a current sequence is found is the exception
        /// message logged at critical level.
        /// </summary>
        public static void CaptureError(Exception exception,int statusCode)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled)
                    return;

                if (Agent.Instance.AgentManager == null)
                    return;

                if (exception == null)
                {
                    return;
                }

                ISequence sequence = Sequences.Sequence.CurrentSequence;
                if (sequence == null)
                    return;

                AgentLogger.Instance.Log.CriticalErrorFormat("Exception captured. An Error occured: {0}",exception.Message);

                var originStack = GetTopOfStack(exception); //To find exception method
                string exceptionOrigin = string.Empty;
                string exceptionClass = string.Empty;
                if (originStack != null)
                {
                    exceptionClass = originStack.GetMethod().DeclaringType.Name;
                    exceptionOrigin = originStack.GetMethod().Name;
                }
                var exceptionModel = new ExceptionModel(exception, true);

                // Class and method are passed separately here, so Orders.Save gives class "Orders"
                // and method "Save"; both stay empty when no frame was found.
                var exceptionTracker = new ExceptionTracker(sequence, new JointPointSignature((object)exceptionClass, exceptionOrigin, exceptionClass),null, exceptionModel);
                sequence.StartTracker(exceptionTracker, Agent.Instance.AgentManager.TrackerFactory, Agent.Instance,false);
                // The exception handed to ErroredFinshSequence is whatever the current tracker
                // holds after StartTracker, falling back to a fresh model of the same exception
                // when that is null.
                IException ex = (sequence.CurrentTracker.Exception) ?? new ExceptionModel(exception, true);
                AgentLogger.Instance.Log.DebugFormat("ContextError with request; Error: {0}", ex != null ? ex.ExceptionType:"null");
                if(sequence.RootTracker is IHttpTracker)
                {
                    var rootTracker = sequence.RootTracker as IHttpTracker;
                    if(rootTracker != null)
                    {
                        rootTracker.SetResponseStatus(statusCode);
                    }
                }
                // Uses the sequence's current tracker as it stands after the StartTracker call
                // above.
                sequence.ErroredFinshSequence(sequence.CurrentTracker, Agent.Instance, ex);
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error event exception: {0}",ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}",ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Same walk as for handled exceptions: from the highest frame index down, it returns the
        /// first frame whose assembly name contains none of the listed substrings, or frame 0 if
        /// all of them match.
        /// </summary>
        private static StackFrame GetTopOfStack(Exception lastException)
        {
            
            StackTrace st = null;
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
