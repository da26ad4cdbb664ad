using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// Read access shared by the read-only keyed collections.
    /// </summary>
    public interface IReadOnlyBase<TKey, TValue>
    {
        TValue this[TKey key] { get; }

        ICollection<TKey> Keys { get; }

        ICollection<TValue> Values { get; }

        int Count { get; }

        bool ContainsKey(TKey key);

        Hashtable ToHashTable();

        Dictionary<TKey, TValue> ToDictionary();
    }
}
