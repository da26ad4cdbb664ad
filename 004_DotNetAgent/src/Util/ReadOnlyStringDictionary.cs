/*
 * Fills a string dictionary from a StringDictionary, another such dictionary or a Hashtable,
 * either merging into or first clearing the current entries, and hands out copies of it as a
 * Hashtable or Dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Util
{
    /// <summary>
    /// String-to-string read-only dictionary. CopyFrom overwrites keys already present; values
    /// of other types (e.g. parsed JSON) are stored as their string form.
    /// </summary>
    public class ReadOnlyStringDictionary : ReadOnlyBase<string, string>, IReadOnlyStringDictionary
    {
        public ReadOnlyStringDictionary() : base()
        {
        }

        /// <summary>
        /// Capacity only presizes the storage; more entries still fit. StringDictionary hands its
        /// keys back in lower case and this dictionary compares keys case-sensitively, so lookups
        /// need lower-case keys.
        /// </summary>
        public ReadOnlyStringDictionary(StringDictionary properties, int capacity)
        {
            objDictionary = new Dictionary<string, string>(capacity);
            if (properties != null)
            {
                foreach (DictionaryEntry entry in properties)
                {
                    objDictionary[(string)entry.Key] = (string)entry.Value;
                }
            }
        }

        public void CopyFrom(IReadOnlyStringDictionary source, bool canClear)
        {
            // With canClear false the source is merged in, its values winning on shared keys.
            if (canClear)
            {
                objDictionary.Clear();
            }
            if (source != null)
            {
                foreach (KeyValuePair<string, string> pair in source)
                {
                    objDictionary[pair.Key] = pair.Value;
                }
            }
        }

        public void CopyFrom(Hashtable table, bool canClear)
        {
            if (canClear)
            {
                objDictionary.Clear();
            }
            if (table != null)
            {
                foreach (DictionaryEntry entry in table)
                {
                    // Convert.ToString turns a null value into an empty string.
                    objDictionary[Convert.ToString(entry.Key)] = Convert.ToString(entry.Value);
                }
            }
        }

        public override Hashtable ToHashTable()
        {
            // Both conversions return copies, so changing them leaves this dictionary as it was.
            return new Hashtable(objDictionary);
        }

        public override Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>(objDictionary);
        }
    }
}
