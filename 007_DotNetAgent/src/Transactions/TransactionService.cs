/*
 * Keeps the current transaction for each logical flow in static storage. The static constructor
 * tries to create an AsyncLocalStorage<ITransaction> by loading an assembly from a configured path
 * and using reflection. When AsyncLocal is unsupported, loading fails or no instance results, it
 * uses CallContextAsyncStorage instead. GetCurrentTransaction clears storage that still holds a
 * finished transaction, and GetOrCreateTransaction then starts a new one with its own Timer.
 */
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Util.ThreadLocal;
using DotNetAgent.Util;
using DotNetAgent.Util.StorageContext;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Reflection;

namespace DotNetAgent.Transactions
{
    public class TransactionService
    {
        /// <summary>
        /// Assigned once by the static constructor; every other member reads or writes through it.
        /// </summary>
        private static ILocalStorage<ITransaction> transactionContext;

        /// <summary>
        /// Stays null when the fallback storage is chosen before any load; exposed through the
        /// Assembly property.
        /// </summary>
        private static Assembly assembly;
        static TransactionService()
        {
            bool fallbackMode = false;
            if (AgentUtility.IsAsyncLocalSupported)
            {
                try
                {
                    string pathStr = AgentUtility.GetAsyncLocalStoragePath();
                    AgentLogger.Instance.Log.DebugFormat("Path of AsyncLocalStorage assembly : {0}", pathStr);
                    assembly = Assembly.LoadFile(pathStr);
                    // The backtick-1 suffix names the open generic type with one type parameter,
                    // which MakeGenericType then closes over ITransaction.
                    Type type = assembly.GetType("DotNetAgent.Util.StorageContext.AsyncLocalStorage`1");
                    if (type != null)
                    {
                        Type generictype = type.MakeGenericType(new Type[] { typeof(ITransaction) });
                        if (type != null)
                        {
                            transactionContext = (ILocalStorage<ITransaction>)Activator.CreateInstance(generictype);
                        }
                    }
                    AgentLogger.Instance.Log.Info("Returned AsyncLocalStorage Instance in TransactionContext.");

                }
                catch (Exception e)
                {
                    fallbackMode = true;
                    AgentLogger.Instance.Log.CriticalErrorFormat("Fetching AsyncLocalStorage instance Failed : {0}", e.ToString());
                }
            }
            // Three triggers: no AsyncLocal support, an exception during loading, or no instance
            // created because the type was not found.
            if (!AgentUtility.IsAsyncLocalSupported || fallbackMode || transactionContext==null)
            {
                AgentLogger.Instance.Log.WarnFormat("CLR Version below 4.6 , Using Logical-CallContext instead of AsyncLocal. CLR Version : {0}", AgentUtility.DotNetVersion);
                transactionContext = new CallContextAsyncStorage<ITransaction>();

            }

        }

        public static ITransaction GetCurrentTransaction()
        {
            if(transactionContext == null)
                AgentLogger.Instance.Log.Warn("TransactionContext is null... Initialize TransactionService.");
            ITransaction transaction = transactionContext.GetData();
            // A finished transaction left in storage is discarded: storage is cleared and null
            // returned, so the next GetOrCreateTransaction starts afresh.
            if (transaction != null && transaction.IsFinished)
            {
                AgentLogger.Instance.Log.CriticalError("The Transaction has ended somewhere before , But the Thread carries the Dead refernce.");
                RemoveOutstandingTransactions();
                return null;
            }
            return transaction;
        }
        /// <summary>
        /// Reuses the live transaction in the current context, or creates one with a new Timer and
        /// stores it so later lookups in the same flow find it.
        /// </summary>
        public static ITransaction GetOrCreateTransaction(bool isWeb)
        {
            ITransaction transaction = GetCurrentTransaction();
            if (transaction == null)
            {
                Timer timer = new Timer();
                transaction = new Transaction(isWeb, timer);
                transactionContext.SetData(transaction);
            }
            return transaction;
        }

        public static Assembly Assembly
        {
            get
            {
                return assembly;
            }
        }

        /// <summary>
        /// A null transaction is refused with false and leaves the stored value unchanged.
        /// </summary>
        public static bool SetTransactionToContext(ITransaction transaction)
        {
            if(transaction != null)
            {
                transactionContext.SetData(transaction);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes whatever transaction the current context holds.
        /// </summary>
        public static void RemoveOutstandingTransactions()
        {
            AgentLogger.Instance.Log.Debug("Clearing transactionContext.");
            transactionContext.Clear();
        }
    }
}
