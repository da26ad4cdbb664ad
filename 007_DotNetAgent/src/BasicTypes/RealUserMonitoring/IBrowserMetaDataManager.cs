/*
 * Contract for adding browser (RUM) metadata and JSON maps, and for reporting whether RUM app keys
 * should be sent.
 */
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.RealUserMonitoring
{
    public interface IBrowserMetaDataManager
    {
        void AddRUMMetaData(IBrowserMetaData browserMetaData);
        bool IsRUMAppKeysToBeSent
        {
            get;
        }

        void AddJSONObject(IDictionary<string, object> jsonDataMap);
        
    }
}
