/*
 * Chooses the host environment once, in the constructor, by trying Docker, AWS and Azure in that
 * order, and answers host queries from that choice. The first environment whose IsValidEnvironment
 * returns true is used, so Docker wins when several match. When none match, the identifier falls
 * back to "WINDOWS", the host name falls back to the DNS host name, and auto-scaling reads false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.Cloud
{
    public class CloudDetector : IDisposable
    {
        private List<CloudEnvironment> cloudEnvironments;
        private CloudEnvironment currentEnvironment;

        public CloudDetector()
        {
            cloudEnvironments = new List<CloudEnvironment>
            {
                new DockerEnvironment(),
                new AWSCloudEnvironment(),
                new AzureCloudEnvironment()
            };
            foreach (var env in cloudEnvironments)
            {
                AgentLogger.Instance.Log.DebugFormat("IsValid: {0}, {1}", env.Name, env.IsValidEnvironment());
            }
            currentEnvironment = cloudEnvironments.Find(p => p.IsValidEnvironment());
        }

        public string GetHostIdentifier()
        {
            string osType="WINDOWS";
            return currentEnvironment == null
                ? osType
                : currentEnvironment.Name ?? osType;
        }

        public string GetHostName()
        {
            var defaultHostName  = Dns.GetHostName();
            return currentEnvironment == null ? defaultHostName : currentEnvironment.InstanceName ?? defaultHostName;
        }

        public bool IsAutoScaleEnabled()
        {
            return currentEnvironment != null && currentEnvironment.AutoScalingEnabled;
        }

        public bool IsCloud()
        {
            return currentEnvironment != null;
        }

        /// <summary>
        /// After Dispose every query behaves as if no cloud was found, because the environment list
        /// is never rebuilt.
        /// </summary>
        public void Dispose()
        {
            currentEnvironment = null;
            cloudEnvironments.Clear();
        }
    }
}
