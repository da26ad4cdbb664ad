// Stand-in for Wintellect.PowerCollections.Set<T> (the library is not served by any registry):
// an unordered set of unique items with only the members the agent calls, over HashSet<T>.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
    public class Set<T> : IEnumerable<T>
    {
        private readonly HashSet<T> items = new HashSet<T>();

        /// <summary>
        /// False when the item was already in the set.
        /// </summary>
        public bool Add(T item)
        {
            return items.Add(item);
        }

        public void AddMany(IEnumerable<T> collection)
        {
            items.UnionWith(collection);
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }

        public bool Exists(Predicate<T> predicate)
        {
            foreach (T item in items)
            {
                if (predicate(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The items in braces, e.g. "{aspx,asmx}".
        /// </summary>
        public override string ToString()
        {
            return "{" + string.Join(",", items) + "}";
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
