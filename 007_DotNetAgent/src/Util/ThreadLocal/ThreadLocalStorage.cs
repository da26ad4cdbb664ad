/*
 * Stores one value per asynchronous execution context through AsyncLocal, despite the thread-local
 * naming; Clear writes null, which the class constraint on T allows.
 */
using System;
using DotNetAgent.BasicTypes.Util.ThreadLocal;
using WelreRel.DotNetAgent.Logging;
using System.Threading;

namespace DotNetAgent.Util.ThreadLocal
{
    public class ThreadLocalStorage<T> : ILocalStorage<T> where T : class
    {
        private readonly AsyncLocal<T> _threadLocal;

        public ThreadLocalStorage()
        {
            _threadLocal = new AsyncLocal<T>();
        }

        /// <summary>
        /// Returns null when no value was set in this flow, or when reading throws, after logging
        /// the exception.
        /// </summary>
        public T GetData()
        {
            try
            {
                return _threadLocal.Value;
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.Error("Ex: " + e.ToString());
            }
            return null;
        }

        public void SetData(T value)
        {
            _threadLocal.Value = value;
        }

        public void Clear()
        {
            _threadLocal.Value = null;
        }
    }
}
