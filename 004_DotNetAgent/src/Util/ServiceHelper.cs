using System;
using System.Management;

namespace DotNetAgent.Util
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Name of the Windows service running in the given process, or null when it is none (or
        /// the service manager cannot be asked).
        /// </summary>
        public static string GetServiceName(int processId)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE ProcessId = " + processId))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        return Convert.ToString(service["Name"]);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
