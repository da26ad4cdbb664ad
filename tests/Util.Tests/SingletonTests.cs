/*
 * Checks Singleton<T>: the instance is made once through CreateInstance and then kept. A read of
 * Instance made while CreateInstance is still running gets the fallback passed to the base
 * constructor instead of recursing.
 */
using DotNetAgent.Util;
using Xunit;

namespace Util.Tests
{
    public class SingletonTests
    {
        private sealed class Holder : Singleton<object>
        {
            public static readonly object Fallback = new object();
            public int Created;
            public object SeenDuringCreation;

            public Holder() : base(Fallback) { }

            protected override object CreateInstance()
            {
                // Counts calls, so the test can show a single creation across all three reads of
                // Instance.
                Created++;
                // The agent's start-up code reaches Agent.Instance again while it is created.
                SeenDuringCreation = Instance;
                return new object();
            }
        }

        [Fact]
        public void InstanceIsCreatedOnceAndARecursiveCallGetsTheFallback()
        {
            Holder holder = new Holder();
            object first = holder.Instance;
            Assert.Same(first, holder.Instance);
            Assert.NotSame(Holder.Fallback, first);
            Assert.Same(Holder.Fallback, holder.SeenDuringCreation);
            Assert.Equal(1, holder.Created);
        }
    }
}
