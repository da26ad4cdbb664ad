using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// String-to-string settings (monitored app names, service names, URL rewrites) that callers
    /// read and refill only through CopyFrom.
    /// </summary>
    public interface IReadOnlyStringDictionary : IReadOnlyBase<string, string>, IEnumerable<KeyValuePair<string, string>>
    {
        void CopyFrom(IReadOnlyStringDictionary source, bool canClear);

        void CopyFrom(Hashtable table, bool canClear);
    }
}
