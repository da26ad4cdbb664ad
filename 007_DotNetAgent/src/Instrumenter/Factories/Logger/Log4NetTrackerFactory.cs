/*
 * Writes the current transaction id into a log4net-style logging event's "m_message" field as
 * "transactionId | message" and never creates a tracker. InvokeTracker returns null on every path
 * and FinishTracker is empty.
 */
using System;
using System.Reflection;
using System.Security;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Instrumenter;
using DotNetAgent.Transactions;
using DotNetAgent.Util.Exceptions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Instrumenter.Factories.Logger
{
    public class Log4NetTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object loggingEvent, Object methodName, Object context)
        {
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                // Without a current transaction, or when the transaction is dropped, the event is
                // left untouched.
                ITransaction currentTran = TransactionService.GetCurrentTransaction();
                if (currentTran == null)
                    return null;
                if (currentTran.TransactionMetaData.IsDropped)
                    return null;
                // Found by reflection on the event's runtime type; if there is no such field,
                // nothing changes.
                FieldInfo info = loggingEvent.GetType().
                                         GetField("m_message", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null)
                {
                    object msg = info.GetValue(loggingEvent);
                    if (msg != null)
                    {
                        // For example, id 42 and message "Saved order" become "42 | Saved order".
                        // A null loggingEvent throws here and is caught and logged below.
                        info.SetValue(loggingEvent, string.Format("{0} | {1}", currentTran.TransactionMetaData.TransactionId, msg)); 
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
        /// Empty, since InvokeTracker hands back no tracker to finish.
        /// </summary>
        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {
        }
    }
}
