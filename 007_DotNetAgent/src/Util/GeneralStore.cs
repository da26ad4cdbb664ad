using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Process-wide store of the external hosts the agent has seen: for each host as a tracker
    /// recorded it (name or address) it keeps the address and the host name, looked up in DNS
    /// once. A host that DNS does not know keeps what was recorded, with no address for a name.
    /// </summary>
    public static class GeneralStore
    {
        private static readonly ConcurrentDictionary<string, Tuple<string, string>> hosts =
            new ConcurrentDictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void GetOrAddHost(string hostOrIp, out string ip, out string host)
        {
            ip = string.Empty;
            host = hostOrIp ?? string.Empty;
            if (string.IsNullOrEmpty(hostOrIp))
                return;

            Tuple<string, string> entry = hosts.GetOrAdd(hostOrIp, Resolve);
            ip = entry.Item1;
            host = entry.Item2;
        }

        private static Tuple<string, string> Resolve(string hostOrIp)
        {
            IPAddress address;
            try
            {
                if (IPAddress.TryParse(hostOrIp, out address))
                    return Tuple.Create(hostOrIp, Dns.GetHostEntry(address).HostName);

                foreach (IPAddress resolved in Dns.GetHostAddresses(hostOrIp))
                {
                    if (resolved.AddressFamily == AddressFamily.InterNetwork)
                        return Tuple.Create(resolved.ToString(), hostOrIp);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Host {0} not resolved. {1}", hostOrIp, e.Message);
            }
            return Tuple.Create(IPAddress.TryParse(hostOrIp, out address) ? hostOrIp : string.Empty, hostOrIp);
        }
    }
}
