/*
 * Stores one value per type T in the logical call context, which flows with the execution context
 * into async continuations. CallContextAsync reads and writes a slot by key.
 * CallContextAsyncStorage builds that key from T's full name, so every storage instance for the
 * same T shares one slot.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Security;
using DotNetAgent.BasicTypes.Util.ThreadLocal;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.StorageContext
{
    [SecuritySafeCritical]
    public class CallContextAsync<T>
    {
        private readonly String _key;

        public CallContextAsync(String key)
        {
            _key = key;

        }

        public T Value
        {
            [SecuritySafeCritical]
            get
            {
                var data = CallContext.LogicalGetData(_key);
                // If a value of another type is stored under the same key, this cast throws;
                // GetData catches the exception, logs it and returns default(T).
                return data == null ? default(T) : (T)data;
            }
            [SecuritySafeCritical]
            set { CallContext.LogicalSetData(_key, value); }
        }
    }

    [SecuritySafeCritical]
    public class CallContextAsyncStorage<T> : ILocalStorage<T>
    {
        private readonly CallContextAsync<T> _context;

        public CallContextAsyncStorage()
        {
            _context = new CallContextAsync<T>("Evsavo." + typeof(T).FullName);
        }

        [SecuritySafeCritical]
        public T GetData()
        {
            try
            {
                return _context.Value;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("Ex: " + e);
            }
            return default(T);
        }

        [SecuritySafeCritical]
        public void SetData(T value)
        {
            _context.Value = value;
        }

        [SecuritySafeCritical]
        public void Clear()
        {
            _context.Value = default(T);
        }
    }
}
