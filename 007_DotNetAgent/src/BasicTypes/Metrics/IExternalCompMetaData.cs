/*
 * Describes one external endpoint by port, IP and host, with call count, response time and error
 * count; RecordData takes a single time, while UpdateData also takes a count.
 */
using System.Xml.Serialization;

namespace DotNetAgent.BasicTypes.Metrics
{    
    public interface IExternalCompMetaData 
    {               
        int Port { get; }
        string IpAddress { get; }
        string Host { get; }

        long Count { get;}
        long ResponseTime { get; }

        void RecordData(long responseTime);

        void UpdateData(long responseTime,long count);

        long ErrCount { get; }

        void RecordErrData(long count);
    }
}
