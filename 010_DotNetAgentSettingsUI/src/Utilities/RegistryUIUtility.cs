/*
 * Edits the COMPLUS_LoaderOptimization entry inside the "Environment" multi-string value under a
 * service registry key. Each method opens its own RegistryUtility and disposes it when done.
 * Entries are found by a case-insensitive prefix match, and only the first match is ever read,
 * replaced or removed. IsLoaderOptimizationEnabled reads the W3SVC service key only.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using DotNetAgent.Util;

namespace DotNetAgent.SettingsUI.Utilities
{
    internal class RegistryUIUtility
    {
        public static void SetLoaderOptimizationForRegistryPath(string registryPath, string loaderOptimizationSetting)
        {
            using (var registryUtil = new RegistryUtility())
            {
                // A missing value is treated as an empty list, so the setting is appended and the
                // value created.
                var environmentVariables = registryUtil.GetMultiSzString(registryPath,
                    "Environment") ?? new List<string>();
                var index = environmentVariables.FindIndex(p => p.StartsWith("COMPLUS_LoaderOptimization", System.StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    // Only the first prefix match is replaced, and later duplicates stay. For
                    // example, ["A=1","complus_loaderoptimization=2"] becomes ["A=1",setting]. The
                    // setting string is written as given.
                    environmentVariables[index] = loaderOptimizationSetting;
                }
                else
                {
                    environmentVariables.Add(loaderOptimizationSetting);
                }
                registryUtil.SetMultiszString(registryPath, "Environment", environmentVariables);
            }
        }

        public static void RemoveLoaderOptimizationForRegistryPath(string registryPath)
        {
            using (var registryUtil = new RegistryUtility())
            {
                var environmentVariables = registryUtil.GetMultiSzString(registryPath,
                    "Environment") ?? new List<string>();
                var index = environmentVariables.FindIndex(p => p.StartsWith("COMPLUS_LoaderOptimization", System.StringComparison.OrdinalIgnoreCase));
                // The write is skipped when no entry matches, so an absent value is not created.
                if (index >= 0)
                {
                    environmentVariables.RemoveAt(index);
                    registryUtil.SetMultiszString(registryPath, "Environment", environmentVariables);
                }
            }
        }

        public static bool IsLoaderOptimizationEnabled()
        {
            var isLoaderOptimizationForW3SVCEnabled = false;
            using (var registryUtil = new RegistryUtility())
            {
                string registryPath = @"System\CurrentControlSet\services\W3SVC";
                var environmentVariables = registryUtil.GetMultiSzString(registryPath,
                      "Environment") ?? new List<string>();
                var loaderOptimizationSetting = environmentVariables.Find(p => p.StartsWith("COMPLUS_LoaderOptimization", System.StringComparison.OrdinalIgnoreCase));
                // The first prefix match must equal "COMPLUS_LoaderOptimization=1" exactly and by
                // ordinal comparison. Lower-case text or spaces around "=" are found by the prefix
                // search but still give false.
                if (!string.IsNullOrEmpty(loaderOptimizationSetting) &&
                    string.Equals(loaderOptimizationSetting,
                        "COMPLUS_LoaderOptimization=1", System.StringComparison.Ordinal))
                    isLoaderOptimizationForW3SVCEnabled = true;
            }

            return isLoaderOptimizationForW3SVCEnabled;
        }
    }
}
