/*
 * Exposes error metric data looked up by IErrorInfo, with reset, merge from another store, refresh
 * from a Hashtable and JSON output into a map. It copies into two separate Dictionary<string,
 * IErrorMetricData> targets, one for error metrics and one for log metrics.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Trackers.Exceptions;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IExceptionStore
    {        
        void ResetData();

        IErrorMetricData GetErrorData(IErrorInfo exceptionInfo);

        void UpdateStore(IExceptionStore exceptionStore);

        void CopyToErrorMetricData(Dictionary<string, IErrorMetricData> exceptionMetricDest);
        void CopyToLogMetricData(Dictionary<string, IErrorMetricData> logMetricDest);
        
        void UpdateErrors(Hashtable logMetricMap);

        void AddJSONObject(IDictionary<string, object> map);
    }
}
