/*
 * Starts and finishes custom-method and exception trackers on behalf of instrumented code. The two
 * convenience overloads check that the agent is enabled and managed, then build a join-point
 * signature. The core overload finds the current transaction or, outside ASP.NET hosting, creates
 * and names one. Every entry point catches and logs exceptions and returns null or nothing, so
 * instrumented code is not disrupted.
 */
using System;
using System.Security;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Instrumenter.Factories;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Transactions;
using DotNetAgent.Util;

namespace DotNetAgent.Instrumenter.Factories.Custom
{
    /// <summary>
    ///  Starting Point of Custom Method Instrumentation if the user call it
    /// </summary>
    [SecuritySafeCritical]
    public class CustomMethodTrackerFactory
    {
        /// <summary>
        /// Entry Point of Custom Method Instrumentation
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static dynamic InvokeTracker(object thisObj, object methodName, object context)
        {
            object trackerObj = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                if (Agent.Instance.AgentManager == null) return null;
                // A null thisObj, methodName or context throws here, and the catch turns that into
                // a logged error and a null result.
                IJointPointSignature jp = new JointPointSignature(thisObj, methodName.ToString(), thisObj.GetType().FullName, context.ToString());
                trackerObj = InvokeTracker(jp);
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.Error("EX : " + exp.Message);
            }
            return trackerObj;
        }

        /// <summary>
        /// Entry Point of Custom Method Instrumentation
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static dynamic InvokeTracker(object methodName, object context)
        {
            object trackerObj = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                if (Agent.Instance.AgentManager == null) return null;
                // For static methods there is no instance, so "StaticMethod" stands in for both
                // the object and the declaring type name.
                IJointPointSignature jp = new JointPointSignature("StaticMethod", methodName.ToString(), "StaticMethod", context.ToString());
                trackerObj = InvokeTracker(jp);
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.Error("EX : " + exp.Message);
            }
            return trackerObj;
        }

        [SecuritySafeCritical]
        public static dynamic InvokeTracker(IJointPointSignature jp)
        {
            ITracker tracker = null;
            try
            {

                ITransaction tx = TransactionService.GetCurrentTransaction();
                // The agent-enabled checks live in the callers; this overload only checks the
                // signature and the transaction's dropped state.
                if (jp == null) return null;
                if (tx != null)
                {
                    if (tx.TransactionMetaData.IsDropped) return null;
                }
                else
                {
                    // When there is no current transaction, code hosted under ASP.NET gets no
                    // tracker. Only non-hosted processes start a new transaction here.
                    if (System.Web.Hosting.HostingEnvironment.IsHosted) return null;
                      tx = TransactionService.GetOrCreateTransaction(true);
                    tx.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);

                    // A transaction created here is named after the method, typed as Web, and
                    // given custom-name priority.
                    tx.SetTransactionName(jp.MethodName, TransactionType.Web, TransactionNamePriority.CustomTransactionName);

		    // In exporter mode, a new transaction sends its connect info once if it is not yet
		    // connected.
		    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !tx.IsConnectedToExporter)
                    {
                        ExporterUtility.SendConnectInfoToExporter(Agent.Instance, tx);

                    }
                    // The dropped flag is checked only after the new transaction has been set up,
                    // so a transaction dropped during setup gets no tracker.
                    if (tx.TransactionMetaData.IsDropped) return null;
                }

                tracker = new CustomMethodTracker(tx as ITransactionTrackerState, jp, null);
                if (tracker == null)
                {
                    AgentLogger.Instance.Log.Error("tracker is not created in custom tracker. Tracker is null");
                    return null;
                }
                // The connection builder reuses the same signature, so connection details come
                // from the tracked method.
                tracker.SetConnectionInfoBuilder(new CustomConnBuilder(jp));
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.Error("EX : " + exp.Message);
            }
            return tracker;
        }

        /// <summary>
        /// Entry Point of Method Instrumentation which tracks the Exception
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static dynamic InvokeTracker(IException e, IJointPointSignature jp)
        {

            ITracker tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                if (Agent.Instance.AgentManager == null) return null;
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("In custom instrumenter InvokeTracker Exception");
                ITransaction currentTransaction;
                currentTransaction = TransactionService.GetCurrentTransaction();
                // Exceptions are recorded only inside an existing transaction; this overload never
                // creates one and otherwise returns null.
                if (currentTransaction != null)
                {
                    tracker = new ExceptionTracker(currentTransaction as ITransactionTrackerState, jp, null, e);
                    tracker.SetConnectionInfoBuilder(new ExceptionConnBuilder(jp));
                }
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.Error("EX : " + exp.Message);
            }
            return tracker;
        }

        /// <summary>
        /// Entry Point of Custom Method Instrumentation
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static void FinishTracker()
        {
            try
            {
                // Passes a null tracker and an empty name, leaving it to FinishTrackerFactory to
                // decide which tracker to finish.
                FinishTrackerFactory.FinishTracker(null, string.Empty);
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.Error("EX : " + exp.Message);
            }
        }

        /// <summary>
        /// Entry Point of Custom Method Instrumentation
        /// </summary>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            try
            {
                // Anything that is not an ITracker, including the null returned by a skipped
                // InvokeTracker, is silently ignored.
                if (trackerObj is ITracker)
                {
                    FinishTrackerFactory.FinishTracker(trackerObj, methodName);
                }
            }
            catch (Exception exp)
            {
                AgentLogger.Instance.Log.Error("EX : " + exp.Message);
            }
        }
    }
}
