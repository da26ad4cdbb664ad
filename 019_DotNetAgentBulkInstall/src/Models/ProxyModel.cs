/*
 * Holds proxy settings: whether a proxy is used, host, port, user name and password; the port
 * defaults to 0.
 */
namespace DotNetAgent.BulkInstall.Models
{
    public class ProxyModel
    {
        public bool BehindProxy { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
    }
}
