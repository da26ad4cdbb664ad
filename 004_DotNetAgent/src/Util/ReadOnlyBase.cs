/*
 * Keeps every entry in one protected dictionary that the constructors and Initialize fill and
 * subclasses may change, while the public members only read it; the conversions to Hashtable and
 * Dictionary are left to each subclass.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Storage and read access of the read-only keyed collections; subclasses add the ways to fill it.
    /// </summary>
    public abstract class ReadOnlyBase<TKey, TValue> : IReadOnlyBase<TKey, TValue>, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Subclass constructors may replace this dictionary outright, as the string subclass does
        /// to set a capacity.
        /// </summary>
        protected Dictionary<TKey, TValue> objDictionary;

        protected ReadOnlyBase()
        {
            objDictionary = new Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// Chains to the empty constructor so the dictionary exists before Initialize writes into
        /// it.
        /// </summary>
        protected ReadOnlyBase(Hashtable table)
            : this()
        {
            Initialize(table);
        }

        protected ReadOnlyBase(IDictionary<TKey, TValue> dictionary)
        {
            // Copies the entries, so later changes to the caller's dictionary do not show here.
            objDictionary = dictionary != null ? new Dictionary<TKey, TValue>(dictionary) : new Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// Adds or overwrites every entry of the table; a null table adds nothing.
        /// </summary>
        protected void Initialize(Hashtable table)
        {
            if (table == null)
            {
                return;
            }
            foreach (DictionaryEntry entry in table)
            {
                // An entry whose key or value is not of TKey or TValue throws while casting,
                // leaving the entries copied before it in place.
                objDictionary[(TKey)entry.Key] = (TValue)entry.Value;
            }
        }

        public TValue this[TKey key]
        {
            // A missing key throws KeyNotFoundException; check with ContainsKey first.
            get { return objDictionary[key]; }
        }

        public ICollection<TKey> Keys
        {
            get { return objDictionary.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return objDictionary.Values; }
        }

        public int Count
        {
            get { return objDictionary.Count; }
        }

        public bool ContainsKey(TKey key)
        {
            return objDictionary.ContainsKey(key);
        }

        public abstract Hashtable ToHashTable();

        public abstract Dictionary<TKey, TValue> ToDictionary();

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return objDictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
