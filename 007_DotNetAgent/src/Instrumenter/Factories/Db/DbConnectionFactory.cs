/*
 * Creates a connection tracker when an instrumented IDbConnection method is entered, doing the
 * gates and transaction handling inline instead of in a separate StartSequence. A current
 * transaction is reused unless it is dropped. Without one, a background transaction is created
 * only when TrackBackgroundSqlCalls is on; it is then named after the method and, in exporter
 * mode, announced to the exporter. The returned tracker is later passed to a FinishTracker
 * overload, which delegates to FinishTrackerFactory.
 */
using System;
using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;

using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using System.Security;
using System.Runtime.CompilerServices;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Trackers.db;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using System.Data;

namespace DotNetAgent.Instrumenter.Factories.Db
{
    [SecuritySafeCritical]
    public class DbConnectionFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object componentNameObject)
        {
            // Stays null on every early return and whenever setup throws.
            IDbConnectionTracker tracker = null;
            try
            {
                
                if (!Agent.Instance.IsAgentEnabled)
                    return null;
                if (Agent.Instance.AgentManager == null)
                    return null;

                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql)
                    return null;
                // Targets that are not IDbConnection, and a null target, are not tracked.
                if ((thisObj as IDbConnection) == null)
                    return null;
                string componentName = componentNameObject == null ? string.Empty : componentNameObject.ToString();
                string mName = methodName == null ? string.Empty : methodName.ToString();
                IJointPointSignature jointPointSignature = new JointPointSignature(thisObj, mName, string.Empty, componentName);

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                // Records whether the transaction was created here, so that the dropped check runs
                // exactly once on either path.
                bool backgroundTransactionCreated = false;
                if (transaction == null)
                {
                    // With the flag off, no transaction is created for any application type; there
                    // is no DOTNET_SERVICE exception here.
                    if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TrackBackgroundSqlCalls)
                    {
                        return null;
                    }
                    transaction = TransactionService.GetOrCreateTransaction(false);
                    backgroundTransactionCreated = true;

                    // A transaction created here is named after the connection method without
                    // checking whether it already has a name.
                    transaction.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                    transaction.SetTransactionName(jointPointSignature.MethodName, TransactionType.BackGround, TransactionNamePriority.CustomTransactionName);

                    if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService && !transaction.IsConnectedToExporter)
                    {
                        DotNetAgent.Util.ExporterUtility.SendConnectInfoToExporter(Agent.Instance, transaction);
                    }
                    // The dropped flag is read only after naming and the exporter notice, so both
                    // of those still happen for a transaction that turns out to be dropped.
                    if (transaction.TransactionMetaData.IsDropped)
                        return null;
                }
                if (!backgroundTransactionCreated)
                {
                    if (transaction.TransactionMetaData.IsDropped)
                        return null;
                }
                // The transaction is passed as ITransactionTrackerState; the as-cast gives null if
                // the transaction does not implement that interface.
                tracker = new DbConnectionTracker(transaction as ITransactionTrackerState, jointPointSignature, null);
                // The builder needs the tracker's ConnectionString, so it is attached after
                // construction.
                tracker.SetConnectionInfoBuilder(new DatabaseConnBuilder(jointPointSignature, tracker.ConnectionString));
            }
            catch (Exception e)
            {

                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return tracker;
        }

        /// <summary>
        /// The overload that carries the return value goes to FinishAsyncTracker; the two-argument
        /// overload goes to the plain FinishTracker.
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
