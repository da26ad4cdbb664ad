/*
 * Per-component counters (count, response time, errors) plus a concurrent map of external server
 * entries, updated either per call or in bulk.
 */
using System.Collections.Concurrent;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IComponentMetricData : IMetricData
    {
        string ComponentName { get; }
        long ComponentCount { get; }
        long ResponseTime { get; }


        bool IsExternal { get; }
        /// <summary>
        /// A ConcurrentDictionary lets several threads add and read entries without extra locking;
        /// its values carry host, IP and port, like the RecordResponseTime overload below.
        /// </summary>
        ConcurrentDictionary<string, IExternalCompMetaData> ExternalServerDataMap { get; }        
        void RecordResponseTime(long responseTime, IConnectionInfo connectionInfo, IHttpConnectionInfo httpConnectionInfo,
            IErrorCountInfo errCountInfo);
        void RecordResponseTime(long responseTime, string host, string ip, int port, long errCount);

        void UpdateComponentData(long responseTime, long count, string host, string ip, int port, long errCount);

        long ErrCount { get; }

    }
}
