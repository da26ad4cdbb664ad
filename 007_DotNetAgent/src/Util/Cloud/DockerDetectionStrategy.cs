/*
 * Decides whether the process runs in a container and reads its container id. CheckValidCloud
 * treats a non-empty KUBERNETES_SERVICE_HOST variable as a container and, failing that, checks for
 * /.dockerenv on Linux. GetInstanceId reads /proc/self/cgroup only on Linux outside Kubernetes, so
 * under Kubernetes the id is always null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.Cloud
{
    internal class DockerDetectionStrategy : CloudDetectionStrategyBase
    {
        List<string> dockerTextMap = new List<string> { "/docker", "/kubepods", "/ecs/" };

        public string GetInstanceId()
        {
            string platformId = null;
            //match kubernetes environment.
            var envVar = AgentUtility.ReadFromEnvironmentVariable("KUBERNETES_SERVICE_HOST", "");
            var isKubernetes = !string.IsNullOrEmpty(envVar);
            if (AgentUtility.IsLinux() && isKubernetes == false)
            {
                try
                {
                    // Each cgroup line has the form hierarchy-id:controllers:path, so field 1
                    // lists the controllers and field 2 holds the path.
                    const int subsystemIndex = 1;
                    const int cGroupIdIndex = 2;
                    var lines = File.ReadAllLines(@"/proc/self/cgroup");
                    foreach (var line in lines)
                    {
                        var fields = line.Split(':');
                        var cpuSubsystem = fields[subsystemIndex].Split(',').FirstOrDefault(subsystem => subsystem == "cpu");
                        if (cpuSubsystem != null)
                        {
                            var cGroupId = fields[cGroupIdIndex];
                            // Takes the first run of 64 hex digits in the path; for example, a
                            // line "4:cpu,cpuacct:/docker/" followed by a 64-digit id yields that
                            // id. A later cpu line overwrites an earlier match, and a line with
                            // too few fields throws, which ends the scan and keeps whatever id was
                            // already found.
                            var id = Regex.Match(cGroupId, "[0-9a-f]{64}");
                            if (id.Success)
                            {
                                platformId = id.Value;
                            }
                        }
                    }
                }
                catch {}
            }
            return platformId;
        }

        internal override void CheckValidCloud()
        {
            var envVar = AgentUtility.ReadFromEnvironmentVariable("KUBERNETES_SERVICE_HOST", "");
            AgentLogger.Instance.Log.DebugFormat("KUBERNETES_SERVICE_HOST: {0}", envVar);
            if (string.IsNullOrEmpty(envVar) == false)
            {
                IsValidCloud = true;
            }
            if (IsValidCloud == false)
            {
                if (AgentUtility.IsLinux() == true)
                {
                    try
                    {
                        //checking for docker enveronment file
                        IsValidCloud = File.Exists("/.dockerenv");
                    }
                    catch { }
                }
            }
        }
    }
}
