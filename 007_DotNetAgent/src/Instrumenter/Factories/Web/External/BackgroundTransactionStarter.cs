/*
 * Decides whether an outbound call that has no current transaction may open one, and opens a
 * background transaction for it. Callers check CanStart, which refuses the agent's own threads by
 * name, before calling Start.
 */
using System;
using DotNetAgent.BasicTypes.Sequences;

using DotNetAgent.Transactions;

namespace DotNetAgent.Instrumenter.Factories.Web.External
{
    internal static class BackgroundTransactionStarter
    {
        /// <summary>
        /// Prefixes of thread names whose calls must not begin transactions. They are matched with
        /// ordinal StartsWith, so case counts.
        /// </summary>
        private static readonly string[] AgentThreadPrefixes =
        {
            "AgentIPCThread",
            "AgentSendingThread",
            "ConfigCheckingThread",
            "ThreadProfiler",
            "OnDemandThreadProfiler",
            "TrackMetricThread",
            "DataWriter-",
            "GetStackFallbackThread"
        };

        public static bool CanStart()
        {
            // Unnamed threads, whose name is null or empty, are allowed. A thread named
            // "DataWriter-3" is refused because its name starts with "DataWriter-".
            string threadName = System.Threading.Thread.CurrentThread.Name;
            if (string.IsNullOrEmpty(threadName))
                return true;

            foreach (string prefix in AgentThreadPrefixes)
                if (threadName.StartsWith(prefix, StringComparison.Ordinal))
                    return false;

            return true;
        }

        public static ITransaction Start(string methodName)
        {
            var transaction = TransactionService.GetOrCreateTransaction(false);
            // A null name marks an unnamed transaction, which gets a begin time and the method
            // name as a background name. A transaction that already has a name is returned
            // untouched.
            if (transaction.TransactionMetaData.TransactionName == null)
            {
                transaction.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                transaction.SetTransactionName(methodName, TransactionType.BackGround,
                    TransactionNamePriority.CustomTransactionName);
            }
            return transaction;
        }
    }
}
