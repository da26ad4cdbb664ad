using System.Threading;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// A counter that threads can increment without a lock.
    /// </summary>
    public class AtomicInteger
    {
        private int value;

        public int IncrementAndGet()
        {
            return Interlocked.Increment(ref value);
        }
    }
}
