using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Machine set-up done by the agent service: the profiler variables in the Environment value of
    /// the IIS services (W3SVC, WAS), and write access for users to the log folder.
    /// </summary>
    public static class InstallationUtility
    {
        private static readonly string[] IIS_SERVICE_KEYS = { @"System\CurrentControlSet\services\W3SVC", @"System\CurrentControlSet\services\WAS" };
        private const string ENVIRONMENT = "Environment";
        private static readonly string[] PROFILER_ENVIRONMENT = { "COR_ENABLE_PROFILING=1", "COR_PROFILER={989D151B-3F31-482E-926F-2E95D274BD36}" };

        public static void SetRegistryEnvironment()
        {
            UpdateRegistryEnvironment(true);
        }

        public static void ResetRegistryEnvironment()
        {
            UpdateRegistryEnvironment(false);
        }

        /// <summary>
        /// Lets the built-in Users group modify the folder and everything under it.
        /// </summary>
        public static void SetFilePermissions(string folderPath)
        {
            DirectoryInfo folder = Directory.CreateDirectory(folderPath);
            DirectorySecurity security = folder.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            folder.SetAccessControl(security);
        }

        /// <summary>
        /// Drops the profiler entries from each service's Environment and, when adding, appends them
        /// anew; other entries stay. An Environment left empty is removed.
        /// </summary>
        private static void UpdateRegistryEnvironment(bool addProfiler)
        {
            using (RegistryUtility registry = new RegistryUtility())
            {
                foreach (string key in IIS_SERVICE_KEYS)
                {
                    List<string> environment = registry.GetMultiSzString(key, ENVIRONMENT) ?? new List<string>();
                    environment.RemoveAll(entry => entry.StartsWith("COR_ENABLE_PROFILING=") || entry.StartsWith("COR_PROFILER="));
                    if (addProfiler)
                    {
                        environment.AddRange(PROFILER_ENVIRONMENT);
                    }
                    if (environment.Count > 0)
                    {
                        registry.SetMultiszString(key, ENVIRONMENT, environment);
                    }
                    else
                    {
                        registry.RemoveRegistryKey(key, ENVIRONMENT);
                    }
                }
            }
        }
    }
}
