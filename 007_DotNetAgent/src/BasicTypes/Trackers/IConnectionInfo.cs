/*
 * Mutable endpoint data: host, host name or IP, port and IP address.
 */
namespace DotNetAgent.BasicTypes.Trackers
{
    public interface IConnectionInfo
    {
        string Host{ get; set;}

        string HostNameOrIP{ get;set;}

        int Port{ get; set;}

        string IpAddress{ get; set;}
        
    } 
}
