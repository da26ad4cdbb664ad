/*
 * Proxy test input that holds the URI to reach plus an optional proxy host, port and credentials;
 * every property stays writable.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.TestInputModel
{
    public class ProxyTestInput : IProxyInput
    {
        /// <summary>
        /// The testHost argument is stored in TestUri. Proxy and credentials default to null and
        /// the port to 80.
        /// </summary>
        public ProxyTestInput(string name, string testHost, string proxy = null, int port = 80, string userName = null, string password = null)
        {
            Name = name;
            TestUri = testHost;
            ProxyHost = proxy;
            Port = port;
            UserName = userName;
            Password = password;
        }

        public string Name
        {
            get;
            set;
        }

        public string ProxyHost
        {
            get;
            set;
        }

        public int Port
        {
            get;
            set;
        }

        public string UserName
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public string TestUri
        {
            get;
            set;
        }
    }
}
