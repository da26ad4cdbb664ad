/*
 * Stores browser monitoring data given as a JSON string and adds app keys into an outgoing map.
 */
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.RealUserMonitoring
{
    public interface IBrowserDataManager
    {
        void StoreRUMData(string jsonData);
        void AddRUMAppKeysToSend(IDictionary<string, object> dataMap);
    }
}
