namespace DotNetAgent.Util
{
    /// <summary>
    /// Creates the instance once, on first use, under a lock. A call made from inside
    /// CreateInstance on the creating thread gets the fallback instead of recursing, and so does
    /// every call while CreateInstance gives null.
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        private readonly object lockObj = new object();
        private readonly T fallback;
        private volatile T instance;
        private bool creating;

        protected Singleton(T fallback)
        {
            this.fallback = fallback;
        }

        public T Instance
        {
            get
            {
                if (instance != null)
                {
                    return instance;
                }
                lock (lockObj)
                {
                    if (instance == null && !creating)
                    {
                        creating = true;
                        try
                        {
                            instance = CreateInstance();
                        }
                        finally
                        {
                            creating = false;
                        }
                    }
                    return instance ?? fallback;
                }
            }
        }

        protected abstract T CreateInstance();
    }
}
