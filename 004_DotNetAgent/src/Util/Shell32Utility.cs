using System;

namespace DotNetAgent.Util
{
    public static class Shell32Utility
    {
        /// <summary>
        /// The application pool a worker process was started for: the value after "-ap" on its
        /// command line, or null.
        /// </summary>
        public static string TryGetAppNameFromCmdLine()
        {
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.FindIndex(args, arg => string.Equals(arg, "-ap", StringComparison.OrdinalIgnoreCase));
            return (index >= 0 && index + 1 < args.Length) ? args[index + 1] : null;
        }
    }
}
