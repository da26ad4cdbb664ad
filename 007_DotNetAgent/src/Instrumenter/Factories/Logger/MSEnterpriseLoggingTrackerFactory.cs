/*
 * Writes the current transaction id into a log entry's "message" field as "transactionId |
 * message" and never creates a tracker. InvokeTracker returns null on every path and FinishTracker
 * is empty.
 */
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using System;
using System.Security;
using DotNetAgent.Instrumenter;
using DotNetAgent.Transactions;
using DotNetAgent.Util.Exceptions;
using WelreRel.DotNetAgent.Logging;
using System.Reflection;
using System.Collections.Concurrent;

namespace DotNetAgent.Instrumenter.Factories.Logger
{
    public class MSEnterpriseLoggingTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object logEntry, Object methodName, Object context)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                // Without a current transaction, or when the transaction is dropped, the entry is
                // left untouched.
                ITransaction currentTran = TransactionService.GetCurrentTransaction();
                if (currentTran == null)
                    return null;
                if (currentTran.TransactionMetaData.IsDropped)
                    return null;

                // The field is looked up on the entry's runtime type; a missing field or a null
                // value leaves the entry as it is.
                FieldInfo prop = logEntry.GetType().GetField("message", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (prop != null)
                {
                    object val = prop.GetValue(logEntry);
                    if (val != null)
                    {
                        // For example, id 7 and message "Login" become "7 | Login". A null
                        // logEntry throws above and is caught and logged below.
                        prop.SetValue(logEntry, string.Format("{0} | {1}", currentTran.TransactionMetaData.TransactionId, val));
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return null;
        }
        /// <summary>
        /// Empty, since InvokeTracker returns no tracker.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
        }
    }
}
