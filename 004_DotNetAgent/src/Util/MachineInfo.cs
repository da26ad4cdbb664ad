using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Facts about this machine and process that the agent logs and reports.
    /// </summary>
    public class MachineInfo
    {
        public string DotNetVersion { get { return Environment.Version.ToString(); } }
        public string OS { get { return Environment.OSVersion.Platform.ToString(); } }
        public string OSVersion { get { return Environment.OSVersion.Version.ToString(); } }
        public string OSArch { get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; } }
        public string UserDomainName { get { return Environment.UserDomainName; } }
        public string UserName { get { return Environment.UserName; } }
        public string MachineName { get { return Environment.MachineName; } }

        /// <summary>
        /// Bytes on the managed heap now.
        /// </summary>
        public long InitialHeap { get { return GC.GetTotalMemory(false); } }

        /// <summary>
        /// Milliseconds since the system started.
        /// </summary>
        public long TickCount { get { return Environment.TickCount & int.MaxValue; } }

        /// <summary>
        /// IPv4 addresses of this host.
        /// </summary>
        public List<string> IPAddressList
        {
            get
            {
                return Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => address.ToString()).ToList();
            }
        }
    }
}
