/*
 * Declares storing RUM data from a JSON string and adding RUM app keys to a given map.
 */
namespace DotNetAgent.BasicTypes.RealUserMonitoring
{
    using System.Collections.Generic;
    using DotNetAgent.BasicTypes.Config;
    public interface IRUMDataManager
    {
        void StoreRUMData(string jsonData);
        void AddRUMAppKeysToSend(IDictionary<string, object> dataMap);
    }
}
