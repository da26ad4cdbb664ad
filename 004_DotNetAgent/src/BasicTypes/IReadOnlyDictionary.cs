/*
 * Key-value view contract that adds refilling its contents from another instance of itself.
 */
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes
{
    public interface IReadOnlyDictionary<TKey, TValue> : IReadOnlyBase<TKey, TValue>, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        void CopyFrom(IReadOnlyDictionary<TKey,TValue> source, bool canClear);
    }
}
