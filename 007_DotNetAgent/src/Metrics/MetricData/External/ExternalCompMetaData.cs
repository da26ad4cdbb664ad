/*
 * Holds a fixed host, IP address and port for one external component, and accumulates its call
 * count, summed response time and error count.
 */
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.Metrics.MetricData.External
{
    public class ExternalCompMetaData : IExternalCompMetaData
    {
        public int Port
        {
            get;
            private set;
        }

        public string IpAddress
        {
            get;
            private set;
        }

        public string Host
        {
            get;
            private set;
        }

        public ExternalCompMetaData(string host, string ip, int port)
        {
            Port = port;
            IpAddress = ip;
            Host = host;
        }

        public long Count
        {
            get;
            protected set;
        }

        public long ResponseTime
        {
            get;
            protected set;
        }

        /// <summary>
        /// Counts one call and adds its time: calling RecordData(40) twice gives Count 2 and
        /// ResponseTime 80.
        /// </summary>
        public void RecordData(long responseTime)
        {
            Count++;
            ResponseTime += responseTime;
        }

        /// <summary>
        /// Merges pre-aggregated totals: UpdateData(100, 3) raises Count by 3 and ResponseTime by
        /// 100.
        /// </summary>
        public void UpdateData(long responseTime, long count)
        {
            Count += count;
            ResponseTime += responseTime;
        }

        public long ErrCount
        {
            get;
            protected set;
        }

        /// <summary>
        /// Errors raise both ErrCount and Count but not ResponseTime, so Count includes failed
        /// calls. RecordErrData(2) after the two calls above gives Count 4 and ErrCount 2, with
        /// ResponseTime still 80.
        /// </summary>
        public void RecordErrData(long errCount)
        {
            ErrCount += errCount;
            Count += errCount;
        }
    }
}
