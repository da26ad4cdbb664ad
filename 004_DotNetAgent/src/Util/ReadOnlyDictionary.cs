/*
 * Sealed generic dictionary built on ReadOnlyBase that copies pairs in from another instance or a
 * Hashtable, and copies them out to either form. Every method works on the inherited
 * objDictionary, and canClear decides whether incoming pairs replace or join the current ones.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Util
{
    public sealed class ReadOnlyDictionary<TKey, TValue> : ReadOnlyBase<TKey, TValue>, DotNetAgent.BasicTypes.IReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary() : base()
        {
        }

        public ReadOnlyDictionary(System.Collections.Hashtable table)
            : base(table)
        {
        }

        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        /// <summary>
        /// Starts empty, then takes the source's pairs; a null source leaves it empty.
        /// </summary>
        public ReadOnlyDictionary(DotNetAgent.BasicTypes.IReadOnlyDictionary<TKey, TValue> dictionary)
            : this()
        {
            CopyFrom(dictionary, true);
        }

        public void CopyFrom(DotNetAgent.BasicTypes.IReadOnlyDictionary<TKey, TValue> source, bool canClear)
        {
            // A null source returns before any clearing, so existing pairs stay even when canClear
            // is true.
            if (source == null)
            {
                return;
            }
            else
            {
                if (canClear)
                {
                    objDictionary.Clear();
                }
                // Each key is looked up in the source again and added with Add, not by indexer
                // assignment.
                foreach (var key in source.Keys)
                {
                    objDictionary.Add(key, source[key]);
                }
            }
        }

        /// <summary>
        /// Clears first, then hands the whole table to the inherited Initialize.
        /// </summary>
        public void CopyFrom(System.Collections.Hashtable table, bool canClear)
        {
            if (canClear)
            {
                objDictionary.Clear();
            }
            Initialize(table);
        }

        public override System.Collections.Hashtable ToHashTable()
        {
            // A fresh table on each call, so adding or removing its entries does not change this
            // dictionary.
            System.Collections.Hashtable table = new System.Collections.Hashtable();
            foreach (KeyValuePair<TKey, TValue> pair in objDictionary)
            {
                table[pair.Key] = pair.Value;
            }
            return table;
        }

        public override Dictionary<TKey, TValue> ToDictionary()
        {
            // The copy constructor gives a separate Dictionary holding the same pairs.
            return new Dictionary<TKey, TValue>(this.objDictionary);
        }
    }
}
