/*
 * Carries a connection's host, IP and port; the constructor starts every string empty rather than
 * null and sets Port to -1.
 */
using System.Web;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers
{
    public class ConnectionInfo : IConnectionInfo
    {
        public ConnectionInfo()
        {
            HostNameOrIP = string.Empty;
            Host = string.Empty;
            Port = -1;
            IpAddress = string.Empty;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string IpAddress { set; get; }
        public string HostNameOrIP { get; set; }
    }
}
