/*
 * Keeps the current transaction in a static AsyncLocalStorage context. GetCurrentTransaction
 * discards a finished transaction still held there and returns null. That lets
 * GetOrCreateTransaction start a new transaction with a fresh timer and store it in the context.
 */
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Util.ThreadLocal;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util;
using DotNetAgent.Util.StorageContext;

namespace DotNetAgent.Sequences
{
    public class TransactionService
    {
        static ILocalStorage<ITransaction> transactionContext;

        static TransactionService() {
            transactionContext = new AsyncLocalStorage<ITransaction>();
        }

        public static ITransaction GetCurrentTransaction() {

            if (transactionContext == null)
                AgentLogger.Instance.Log.Warn("TransactionContext is null... Initialize TransactionService.");
            ITransaction datacontext = transactionContext.GetData();
            // A finished transaction left in context is treated as stale: storage is cleared and
            // null returned, so callers start a new transaction instead of adding to ended data.
            if (datacontext != null && datacontext.IsFinished) {
                AgentLogger.Instance.Log.CriticalError("The Transaction has ended somewhere before , But the Thread carries the Dead refernce.");
                RemoveOutstandingTransactions();
                return null;
            }
            return datacontext;
        }

        public static ITransaction GetOrCreateTransaction(bool isWeb) {
            ITransaction transaction = GetCurrentTransaction();
            if (null == transaction) {
                Timer timer = new Timer();
                transaction = new Transaction(isWeb, timer);
                transactionContext.SetData(transaction);
            }
            return transaction;
        }

        /// <summary>
        /// Null is rejected with false and leaves the current context unchanged.
        /// </summary>
        public static bool SetTransactionToContext(ITransaction transaction) {
            if (transaction != null) {
                transactionContext.SetData(transaction);
                return true;
            }
            return false;
        }

        public static void RemoveOutstandingTransactions()
        {
            AgentLogger.Instance.Log.Debug("Clearing transactionContext.");
            transactionContext.Clear();
        }

    }
}
