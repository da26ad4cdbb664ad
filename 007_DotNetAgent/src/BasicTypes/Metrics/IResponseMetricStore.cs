/*
 * Response-code data looked up by integer status code, with reset, merge from another store,
 * refresh from a Hashtable and JSON output into a map; unlike the sibling stores, it has no copy
 * method.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IResponseMetricStore
    {

        void ResetData();

        void UpdateStore(IResponseMetricStore errCodeStore);

        void UpdateResponseData(Hashtable errData);

        IResponseCodeMetricData GetResponseData(int statusCode);

        void AddJSONObject(IDictionary<string, object> map);

    }
}  
