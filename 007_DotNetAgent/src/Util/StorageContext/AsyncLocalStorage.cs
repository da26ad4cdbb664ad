/*
 * ILocalStorage backed by AsyncLocal<T>. A stored value flows to code that is awaited or started
 * after it is set, but a value set inside a child async flow does not flow back to the caller.
 */
using System.Threading;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Util.ThreadLocal;

namespace DotNetAgent.Util.StorageContext
{
    public class AsyncLocalStorage<T> : ILocalStorage<T>
    {
        private readonly AsyncLocal<T> _context;

        public AsyncLocalStorage()
        {
            _context = new AsyncLocal<T>();
        }

        public T GetData()
        {
            try
            {
                return _context.Value;
            }
            catch (System.Exception ex)
            {
                AgentLogger.Instance.Log.Error("Ex: " + ex.ToString());
                // Read failures are logged and reported as default(T), the same as an unset value.
                return default(T);
            }
        }

        public void SetData(T value)
        {
            _context.Value = value;
        }

        public void Clear()
        {
            _context.Value = default(T);
        }
    }
}
