/*
 * Contract for an indexed, countable sequence that can be refilled from another such list or an
 * ArrayList, and copied out.
 */
using System.Collections.Generic;
using System.Collections;

namespace DotNetAgent.BasicTypes
{
    public interface IReadOnlyList<T> : IEnumerable<T>
    {
        void CopyFrom(IReadOnlyList<T> source, bool canClear);
        void CopyFrom(ArrayList source, bool canClear);

        T this[int index]
        {
            get;
        }

        int Count
        {
            get;
        }

        List<T> ToList();

        bool Contains(T item);
    }
}
