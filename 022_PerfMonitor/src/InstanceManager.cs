/*
 * Keeps one group's mapping from instance name to InstanceInfo, using the dictionary's default
 * ordinal, case-sensitive key comparison. IISMetricManager writes each cached InstanceID under the
 * GroupID key and marks cached names missing from fresh results.
 */
using System.Collections.Generic;

namespace PerfMonitor
{
    public class InstanceManager
    {
        public string GroupID { get; set; }

        public string GroupName { get; set; }

        internal IDictionary<string, InstanceInfo> InstanceMappings { get; set; }

        /// <summary>
        /// GroupName falls back to the group ID when no parent group is given.
        /// </summary>
        public InstanceManager(string group, string parentGroup = null)
        {
            this.GroupID = group;
            this.GroupName = parentGroup ?? group;
            this.InstanceMappings = new Dictionary<string, InstanceInfo>();
        }

        public bool HasInstance(string instanceName)
        {
            return InstanceMappings.ContainsKey(instanceName);
        }

        internal InstanceInfo GetInstanceInfo(string instanceName)
        {
            InstanceInfo instanceInfo = null;
            InstanceMappings.TryGetValue(instanceName, out instanceInfo);
            return instanceInfo;
        }

        /// <summary>
        /// The first add for a name wins: later calls with the same name do not update its ID, and
        /// a null ID is stored as an empty string.
        /// </summary>
        public void AddInstance(string instanceName, string instanceID = null)
        {
            if (!InstanceMappings.ContainsKey(instanceName))
            {
                var instanceInfo = new InstanceInfo
                {
                    InstanceID = instanceID ?? string.Empty,
                    InstanceName = instanceName
                };

                InstanceMappings[instanceName] = instanceInfo;
            }
        }

        public void Clear()
        {
            InstanceMappings.Clear();
        }
    }

    internal class InstanceInfo
    {
        public string InstanceName { get; set; }

        public string InstanceID { get; set; }

        public InstanceInfo()
        {
        }
    }
}
