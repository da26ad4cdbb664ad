/*
 * Creates a tracker for instrumented IDbDataAdapter methods, building a DataAdapterDbTracker and
 * typing it as IDbCommandTracker. InvokeTracker runs the agent, SQL-capture and type gates and
 * builds the signature. StartSequence picks or creates the transaction, names it if it has no
 * name, checks the dropped flag, and builds the tracker from the config for the transaction's
 * name. Only a two-argument FinishTracker is offered, and it passes the tracker to
 * FinishTrackerFactory.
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

namespace DotNetAgent.Instrumenter.Factories.Db
{
    [SecuritySafeCritical]
    public class DbDataAdapterFactory
    {
        /// <summary>
        /// Returns null when a gate fails; exceptions are logged and swallowed, leaving tracker
        /// null.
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
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql)
                    return null;
                // Only IDbDataAdapter targets are tracked; a null target fails this cast as well.
                if ((thisObj as IDbDataAdapter) == null)
                    return null;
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
        /// Without a current transaction, creation depends only on TrackBackgroundSqlCalls; there
        /// is no application-type exception here.
        /// </summary>
        [SecuritySafeCritical]
        public static object StartSequence(IJointPointSignature jointPointSignature)
        {
            ITransaction sequence = TransactionService.GetCurrentTransaction();
            bool backgroundTransactionCreated = false;
            if (sequence == null)
            {
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TrackBackgroundSqlCalls)
                {
                    AgentLogger.Instance.Log.Debug("Tracking background sql calls disabled..");
                    return null;
                }
                sequence = TransactionService.GetOrCreateTransaction(false);
                backgroundTransactionCreated = true;
            }

            // An unnamed transaction gets a UTC start time and is named after the adapter method,
            // as a background transaction with custom-name priority.
            string trasName = string.Empty;
            if (sequence.TransactionMetaData.TransactionName != null)
                trasName = sequence.TransactionMetaData.TransactionName.RawTransactionName;
            else
            {
                sequence.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                sequence.SetTransactionName(jointPointSignature.MethodName, TransactionType.BackGround, TransactionNamePriority.CustomTransactionName);
                trasName = sequence.TransactionMetaData.TransactionName.RawTransactionName;
                if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !sequence.IsConnectedToExporter)
                {
                    DotNetAgent.Util.ExporterUtility.SendConnectInfoToExporter(Agent.Instance, sequence);
                }
                // For a transaction that had no name, the dropped flag is checked after naming and
                // after the exporter notice.
                if (sequence.TransactionMetaData.IsDropped)
                    return null;
            }

            // The created-here flag skips this check, so a transaction created in this call is
            // tested for dropped only inside the naming branch above.
            if (!backgroundTransactionCreated)
            {
                if (sequence.TransactionMetaData.IsDropped)
                    return null;
            }

            // The trace setting, capture flag and parameterize flag are read from the config for
            // the transaction name, not the global config used in InvokeTracker.
            IDbCommandTracker tracker = new DataAdapterDbTracker(sequence as ITransactionTrackerState, jointPointSignature, null, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(trasName).SqlTraceT, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(trasName).CanCaptureSql, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(trasName).TransactionTraceSqlParameterize);
            // The builder takes the tracker's ConnectionString, so it must follow construction.
            tracker.SetConnectionInfoBuilder(new DatabaseConnBuilder(jointPointSignature, tracker.ConnectionString));
            if (tracker == null)
            {
                AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
                return null;
            }
            else
            {
                tracker.SetConnectionInfoBuilder(new DatabaseConnBuilder(jointPointSignature, tracker.ConnectionString));
                return tracker;
            }
        }

        /// <summary>
        /// Passes the tracker returned by InvokeTracker to FinishTrackerFactory.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(object trackerObj, object methodName)
        {
            FinishTrackerFactory.FinishTracker(trackerObj, methodName);
        }
    }
}
