/*
 * Declares a holder that accepts RUM metadata items, reports whether RUM app keys are to be sent,
 * and fills a supplied JSON dictionary.
 */
namespace DotNetAgent.BasicTypes.RealUserMonitoring
{
    using System.Collections.Generic;
    using DotNetAgent.BasicTypes.RealUserMonitoring;
    public interface IRUMMetaDataManager
    {
        void AddRUMMetaData(IRUMMetaData rumMetaData);

        bool IsRUMAppKeysToBeSent { get; }

        void AddJSONObject(IDictionary<string, object> jsonDataMap);
    }
}
