/*
 * Keeps the id of the currently active tracker for the running logical call flow, so it follows
 * async continuations. The constructor picks the storage once: an async-local store created by
 * reflection when supported, otherwise a logical call context store. Only one nullable int is
 * held, not a list, so nesting works by callers saving the value from TryPeek before Push and
 * handing it back to TryPop as the parent.
 */
using System;

using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Util.ThreadLocal;

using DotNetAgent.Util.StorageContext;
using DotNetAgent.Util;

using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Transactions
{
    public class CallStackManager : ICallStackManager
    {
        /// <summary>
        /// Every method checks this for null; when it is null, writes are skipped and TryPeek
        /// returns null.
        /// </summary>
        private ILocalStorage<int?> contextStorage;

        public CallStackManager()
        {
            bool isErrorOccurred = false;
            if (AgentUtility.IsAsyncLocalSupported)
            {
                try
                {
                    // If the type cannot be found, GetType returns null and MakeGenericType
                    // throws, which lands in the catch and then in the fallback below.
                    Type type = TransactionService.Assembly.GetType("DotNetAgent.Util.StorageContext.AsyncLocalStorage`1");
                    Type genericType = type.MakeGenericType(typeof(int?));
                    contextStorage = (ILocalStorage<int?>)Activator.CreateInstance(genericType);

                    AgentLogger.Instance.Log.Debug("Returned AsyncLocalStorage Instance in CallStackManager.");
                }
                catch (Exception ex)
                {
                    isErrorOccurred = true;
                    AgentLogger.Instance.Log.CriticalErrorFormat("Fetching AsyncLocalStorage instance Failed [CallStackManager] : {0}", ex.Message);
                }
            }
            if (!AgentUtility.IsAsyncLocalSupported || isErrorOccurred || contextStorage == null)
            {
                AgentLogger.Instance.Log.WarnFormat("CLR Version below 4.6 , Using Logical-CallContext instead of AsyncLocal. CLR Version : {0}", AgentUtility.DotNetVersion);
                contextStorage = new CallContextAsyncStorage<int?>();
            }
        }

        public void Push(int id)
        {
            if (contextStorage != null)
            {
                contextStorage.SetData(id);
            }
        }

        /// <summary>
        /// Restores the parent only while the stored id is still uniqueId; if another id was pushed
        /// since, or nothing is stored, the value is left as is. Example: with 7 stored, TryPop(7,
        /// 3) stores 3, while TryPop(5, 3) changes nothing.
        /// </summary>
        public void TryPop(int uniqueId, int? parentId)
        {
            if ((contextStorage == null) || (contextStorage.GetData() != uniqueId))
            {
                return;
            }
            if (contextStorage != null)
            {
                contextStorage.SetData(parentId);
            }
        }

        public int? TryPeek()
        {
            if (contextStorage == null)
            {
                return null;
            }
            return contextStorage.GetData();
        }

        public void Clear()
        {
            if (contextStorage != null)
            {
                contextStorage.Clear();
            }
        }

    }
}
