/*
 * Presence input registered as "GacAssembly", whose key is a full assembly name string.
 */
using System;
using HealthMonitor.TestAttributes;
using System.Reflection;

namespace HealthMonitor.TestInputModel
{
    [Type("GacAssembly")]
    public class GacInstallationTestInput : BasePresenceInput<string>
    {
        private AssemblyName assemblyName;

        /// <summary>
        /// The name is also parsed into an AssemblyName, so a malformed or null name makes
        /// construction throw.
        /// </summary>
        public GacInstallationTestInput(string fullAssemblyName) : base(fullAssemblyName)
        {
            assemblyName = new AssemblyName(fullAssemblyName);
        }

        public GacInstallationTestInput(string name, string fullAssemblyName) : base(name, fullAssemblyName)
        {
            assemblyName = new AssemblyName(fullAssemblyName);
        }
    }
}
