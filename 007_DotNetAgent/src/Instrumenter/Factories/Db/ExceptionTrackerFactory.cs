/*
 * Records a SqlException raised inside an instrumented transaction as a SqlExceptionTracker. The
 * six-argument InvokeTracker forwards its target, first parameter and method name to the
 * three-argument form. That form filters by severity class and needs a current, non-dropped
 * transaction whose current tracker exists and is not an ExceptionTracker; it then builds the
 * exception tracker and ends it at once. If that tracker's parent is a connection or command
 * tracker, the parent is ended too.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Runtime.CompilerServices;
using System.Data.SqlClient;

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

namespace DotNetAgent.Instrumenter.Factories.Db
{
    [SecuritySafeCritical]
    public class ExceptionTrackerFactory
    {
        /// <summary>
        /// param2, param3 and context are not used; param1 is treated as the exception.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object param1, object param2, object param3, object methodName, object context)
        {
            return InvokeTracker(thisObj, param1, methodName);
        }
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object sqlException, object methodName)
        {
            // This gate sits outside the try, so an exception thrown here would not be caught by
            // this method.
            if (!Agent.Instance.IsAgentEnabled)
                return null;

            ITracker tracker = null;
            try
            {
                // Only SqlException is handled; any other type, or null, yields no tracker.
                SqlException sqlEx = sqlException as SqlException;
                if (sqlEx == null)
                    return null;
                bool mayBeSystemError = true;
                bool canDropTracker = false;
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Non error, Sql Exception occurred. Class: {0}\r\n{1}", sqlEx.Class, sqlEx.Message);
                // SQL Server severity classes of 10 and below are informational. For example,
                // class 10 returns here while class 11 goes on to build a tracker.
                if (sqlEx.Class < 11) //non-error condition... Ignore tracker...
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.Debug("Ignoring, Sql Exception.");
                    mayBeSystemError = false;
                    canDropTracker = true;
                    return null;
                }
                // Any exception that passes the class filter reaches here with mayBeSystemError
                // true, so the model gets that flag and the stack fill below runs.
                SqlExceptionModel exEvent = new SqlExceptionModel(sqlEx, mayBeSystemError);
                ITransaction sequence = TransactionService.GetCurrentTransaction();
                if (sequence == null)
                    return null;
                if (sequence.TransactionMetaData.IsDropped)
                    return null;

                if (mayBeSystemError)
                {
                    // StackTrace(true) captures file and line data where available; FillTrace
                    // receives it with 30 as its second argument.
                    StackTrace st = new StackTrace(true);
                    if (exEvent.StackTraceModel != null)
                        exEvent.StackTraceModel.FillTrace(st, 30);
                }
                if (sequence == null)
                {
                    AgentLogger.Instance.Log.DebugFormat("Sequence is null in exception tracker. Ignoring exception in {0}", typeof(ExceptionTrackerFactory).FullName);
                    return null;
                }
                var currentTracker = sequence.CurrentTracker;
                // No tracker is made when there is no current tracker or when the current one is
                // already an ExceptionTracker, so an exception is recorded only under a running
                // non-exception tracker.
                if (currentTracker != null && currentTracker as ExceptionTracker != null || currentTracker == null)
                {
                    return null;//ignore HandledException tracker - for now...
                }
                // The type name is read from thisObj, so a null target throws here and is logged
                // by the catch; the component label is HANDLED_EXCEPTIONS.
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, Convert.ToString(methodName), thisObj.GetType().FullName, "HANDLED_EXCEPTIONS");
                tracker = new SqlExceptionTracker(sequence as ITransactionTrackerState, jointPointSignature, null, exEvent);
                tracker.SetConnectionInfoBuilder(new Trackers.ConnectionBuilders.ExceptionConnBuilder(jointPointSignature));
                tracker.CanDropTracker = canDropTracker;
                // The exception tracker is ended here, right after it is built and configured.
                tracker.End();

                // A parent that is a connection or command tracker is ended as well; parents of
                // other types are left running.
                if (tracker.ParentTracker != null && (tracker.ParentTracker is IDbConnectionTracker || tracker.ParentTracker is IDbCommandTracker))
                {
                    tracker.ParentTracker.End();
                }
            }
            catch (Exception e)
            {
                // The log line holds the caught exception's message, its stack and the count of
                // its Data keys.
                AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{2};\r\nCallstack: {1}", e.Message, e.StackTrace.ToString(), e.Data.Keys.Count);

            }
            return tracker;
        }

        /// <summary>
        /// This signature is accepted but always yields no tracker.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object trace, object exception, object methodName)
        {
            return null;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            FinishTrackerFactory.FinishTracker(trackerObj, methodName);
        }

        /// <summary>
        /// Passes a null tracker and an empty method name to FinishTrackerFactory.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker()
        {
            FinishTrackerFactory.FinishTracker(null, string.Empty);
        }
    }
}
