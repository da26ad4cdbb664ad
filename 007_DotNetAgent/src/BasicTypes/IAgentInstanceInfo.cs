/*
 * Saved state of an agent instance: instance id, managed flag, monitor status and last modified
 * time. It has calls to load, save and remove that state, validity and license checks, and extends
 * ICloneable for copies.
 */
namespace DotNetAgent.BasicTypes
{
    using System;

    public interface IAgentInstanceInfo : ICloneable
    {
        string InstanceId { get; set; }

        bool IsAgentInfoAvailable { get; }

        bool IsInstanceManaged { get; set; }

        int MonitorStatus { get; set; }

        /// <summary>
        /// Returns a bool, letting callers tell whether the stored info could be read before
        /// relying on the fields above.
        /// </summary>
        bool UpdateAgentInstanceInfo();

        void SaveAgentInfo();

        void RemoveInstanceInfo();

        bool IsValid();

        DateTime LastModifiedTime { get; }

        bool IsLicenseExpired();
    }
}
