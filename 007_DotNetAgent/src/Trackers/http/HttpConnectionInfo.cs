/*
 * Describes one HTTP connection by host, IP address, port and call type. The setters are internal,
 * so only this assembly fills the values, and other code reads them through the interface.
 */
namespace DotNetAgent.Trackers.http
{
    public class HttpConnectionInfo : BasicTypes.Trackers.http.IHttpConnectionInfo
    {
        #region Properties
        public int Port
        {
            get;
            internal set;
        }

        public string Host
        {
            get;
            internal set;
        }

        public string IpAddress
        {
            get;
            internal set;
        }

        public string CallType
        {
            get;
            internal set;
        }
        #endregion
    }
}
