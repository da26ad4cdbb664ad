using System;
using System.Collections.Concurrent;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// A thread-safe, lightweight byte buffer pool to reduce GC pressure and memory allocations for network I/O operations.
    /// </summary>
    internal static class LightweightBytePool
    {
        /// <summary>
        /// Bucket sizes must stay ascending, because GetBucketIndex returns the first bucket that
        /// fits, and each pooled buffer's length equals exactly one of these values.
        /// </summary>
        private static readonly int[] _bucketSizes = { 256, 1024, 4096, 16384, 65536, 262144 };
        private static readonly ConcurrentBag<byte[]>[] _pools = new ConcurrentBag<byte[]>[_bucketSizes.Length];

        static LightweightBytePool()
        {
            for (int i = 0; i < _bucketSizes.Length; i++)
            {
                _pools[i] = new ConcurrentBag<byte[]>();
            }
        }

        private static int GetBucketIndex(int size)
        {
            for (int i = 0; i < _bucketSizes.Length; i++)
            {
                if (size <= _bucketSizes[i]) return i;
            }
            return -1;
        }

        /// <summary>
        /// A rented buffer can be longer than requested, for example Rent(300) gives a 1024-byte
        /// array, so callers must track their own byte count. Requests above 262144 get an
        /// exact-size array that is never pooled.
        /// </summary>
        public static byte[] Rent(int size)
        {
            int index = GetBucketIndex(size);
            if (index == -1)
            {
                return new byte[size]; // Too big, allocate new
            }

            if (_pools[index].TryTake(out byte[] buffer))
            {
                return buffer;
            }

            return new byte[_bucketSizes[index]];
        }

        /// <summary>
        /// A buffer is filed only when its length equals a bucket size exactly, so a foreign
        /// array of, say, 300 bytes is discarded rather than pooled.
        /// </summary>
        public static void Return(byte[] buffer, bool clear = false)
        {
            if (buffer == null) return;
            int index = GetBucketIndex(buffer.Length);
            if (index == -1 || _bucketSizes[index] != buffer.Length)
            {
                return; // Not a pooled size, discard
            }

            if (clear)
            {
                Array.Clear(buffer, 0, buffer.Length);
            }
            _pools[index].Add(buffer);
        }
    }
}
