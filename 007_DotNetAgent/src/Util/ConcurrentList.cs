using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.Util
{
    /// <summary>
    /// List that several threads may add to and read at once; every call takes the list's lock,
    /// and enumeration walks a copy taken at its start.
    /// </summary>
    public class ConcurrentList<T> : IList<T>
    {
        private readonly List<T> items = new List<T>();

        /// <summary>
        /// Adds the item and returns its index, both under one lock, so the index names this item.
        /// </summary>
        public int AddAndReturnIndex(T item)
        {
            lock (items)
            {
                items.Add(item);
                return items.Count - 1;
            }
        }

        public T this[int index]
        {
            get { lock (items) return items[index]; }
            set { lock (items) items[index] = value; }
        }

        public int Count { get { lock (items) return items.Count; } }

        public bool IsReadOnly { get { return false; } }

        public void Add(T item) { AddAndReturnIndex(item); }

        public void Clear() { lock (items) items.Clear(); }

        public bool Contains(T item) { lock (items) return items.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { lock (items) items.CopyTo(array, arrayIndex); }

        public int IndexOf(T item) { lock (items) return items.IndexOf(item); }

        public void Insert(int index, T item) { lock (items) items.Insert(index, item); }

        public bool Remove(T item) { lock (items) return items.Remove(item); }

        public void RemoveAt(int index) { lock (items) items.RemoveAt(index); }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> copy;
            lock (items) copy = new List<T>(items);
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
