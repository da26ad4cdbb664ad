/*
 * Creates a database command tracker when an instrumented IDbCommand method is entered, and passes
 * it to FinishTrackerFactory when the method returns. InvokeTracker runs the agent, configuration
 * and type gates. It then builds a JointPointSignature from the target object, method name and
 * component name, and passes it to StartSequence. StartSequence attaches the tracker to the
 * transaction already current on the call path, or to a newly created background transaction that
 * it names after the method. The object InvokeTracker returns is the handle that the matching
 * FinishTracker overload later receives; null means nothing is tracked.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Data;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers.db;

using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Transactions;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.Instrumenter.Factories.Db
{
    [SecuritySafeCritical]
    public class DbCommandFactory
    {
        /// <summary>
        /// Entry hook with untyped parameters; it returns null whenever a gate fails. Any exception
        /// during setup is logged and swallowed, so the instrumented call carries on and null is
        /// returned, because tracker is assigned only as the last step of the try.
        /// </summary>
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object componentNameObject)
        {
            object tracker = null;
            try
            {
                
                if (!Agent.Instance.IsAgentEnabled)
                    return null;
                if (Agent.Instance.AgentManager == null)
                    return null;
                // This gate reads the global config, because no transaction name is known yet;
                // StartSequence later reads the config for the transaction's name.
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql)
                {
                    AgentLogger.Instance.Log.Debug("CanCaptureSql is disabled..");
                    return null;
                }
                // Only IDbCommand targets are tracked; the as-cast also turns a null thisObj away.
                if ((thisObj as IDbCommand) == null)
                {
                    AgentLogger.Instance.Log.Debug("DbCommand is null..");
                    return null;
                }
                // Null names become empty strings, so the signature never holds a null name.
                string componentName = componentNameObject == null ? string.Empty : componentNameObject.ToString();
                string mName = methodName == null ? string.Empty : methodName.ToString();
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, mName, string.Empty, componentName);
                tracker = StartSequence(jointPointSignature);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// An existing transaction that is dropped yields null. With no current transaction, a
        /// background one is created only if TrackBackgroundSqlCalls is on or the application type
        /// is DOTNET_SERVICE.
        /// </summary>
        [SecuritySafeCritical]
        public static object StartSequence(IJointPointSignature jointPointSignature)
        {
            ITransaction sequence = TransactionService.GetCurrentTransaction();
            if (sequence != null)
            {
                if (sequence.TransactionMetaData.IsDropped)
                    return null;
            }
            else
            {
                // Example: with TrackBackgroundSqlCalls false in a DOTNET_SERVICE application,
                // this condition is false, so a transaction is still created.
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TrackBackgroundSqlCalls && Agent.Instance.ApplicationType != ApplicationType.DOTNET_SERVICE)
                {
                    return null;
                }
                sequence = TransactionService.GetOrCreateTransaction(false);
            }
            AgentLogger.Instance.Log.DebugFormat("DbCommand invoked : {0}", jointPointSignature.MethodName);

            
            // An unnamed transaction is stamped with the current UTC start time and named after
            // the command method, as a background transaction with custom-name priority, before
            // its raw name is read.
            string trasName = string.Empty;
            if (sequence.TransactionMetaData.TransactionName !=null)
                trasName = sequence.TransactionMetaData.TransactionName.RawTransactionName;
            else
            {
                sequence.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                sequence.SetTransactionName(jointPointSignature.MethodName, TransactionType.BackGround, TransactionNamePriority.CustomTransactionName);
                trasName = sequence.TransactionMetaData.TransactionName.RawTransactionName;
                // In exporter mode, a newly named transaction announces itself to the exporter
                // before the tracker is attached.
                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !sequence.IsConnectedToExporter)
                {
                    DotNetAgent.Util.ExporterUtility.SendConnectInfoToExporter(Agent.Instance, sequence);
                }
            }

            // For non-web transactions the dropped flag is read again after naming; the first
            // check ran only when a transaction already existed.
            if (!sequence.TransactionMetaData.IsWeb)
            {
                if (sequence.TransactionMetaData.IsDropped)
                    return null;
            }
            // The trace setting SqlTraceT, the capture flag and the parameterize flag come from
            // the config looked up by transaction name, so they can differ from the global gate
            // used in InvokeTracker.
            IDbCommandTracker tracker = new DbCommandTracker(sequence as ITransactionTrackerState, jointPointSignature, null, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(trasName).SqlTraceT, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(trasName).CanCaptureSql, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(trasName).TransactionTraceSqlParameterize);
            // The builder takes the tracker's ConnectionString, so it can only be attached after
            // the tracker is constructed.
            tracker.SetConnectionInfoBuilder(new DatabaseConnBuilder(jointPointSignature, tracker.ConnectionString));
            return tracker;
        }

        /// <summary>
        /// The overload that carries the call's return value goes to FinishAsyncTracker; the
        /// two-argument overload goes to the plain FinishTracker.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName, object returnObj)
        {
            FinishTrackerFactory.FinishAsyncTracker(trackerObj, methodName, returnObj);
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            FinishTrackerFactory.FinishTracker(trackerObj, methodName);
        }
    }
}
