/*
 * Keeps agent instance details in memory only. The record counts as valid while InstanceId is
 * non-empty, and RemoveInstanceInfo clears it. License expiry depends on the managed flag and the
 * time the object was created.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Communication
{
    public class AgentInstanceCache : IAgentInstanceInfo, ICloneable
    {
        /// <summary>
        /// A new record starts as managed and is stamped with the current local time.
        /// </summary>
        public AgentInstanceCache(string instanceId)
        {
            this.InstanceId = instanceId;
            this.IsInstanceManaged = true;
            this.LastModifiedTime = DateTime.Now;
        }

        public DateTime LastModifiedTime { get; private set; }

        public bool IsValid()
        {
            return IsAgentInfoAvailable;
        }

        /// <summary>
        /// Same rule as AgentInstanceInfo: an unmanaged instance expires 360 hours after it was recorded.
        /// </summary>
        public bool IsLicenseExpired()
        {
            // 360 hours is 15 days. A managed instance never counts as expired, however old it is.
            return !IsInstanceManaged && (DateTime.Now - LastModifiedTime).TotalHours >= 360;
        }

        public void SaveAgentInfo()
        {
        }

        public bool IsAgentInfoAvailable
        {
            get
            {
                return !String.IsNullOrEmpty(this.InstanceId);
            }
        }
        public string InstanceId
        {
            get;
            set;
        }
        public bool IsInstanceManaged
        {
            get;
            set;
        }
        public int MonitorStatus
        {
            get;
            set;
        }

        public bool UpdateAgentInstanceInfo()
        {
            bool status = true;
            return status;
        }

        public void RemoveInstanceInfo()
        {
            this.InstanceId = string.Empty;
        }

        public object Clone()
        {
            // The copy gets a fresh LastModifiedTime from the constructor and MonitorStatus 0, so
            // only the id and managed flag carry over.
            return new AgentInstanceCache(this.InstanceId) { IsInstanceManaged = this.IsInstanceManaged };
        }
    }
}
