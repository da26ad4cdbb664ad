namespace DotNetAgent.BulkInstall.Utils
{
    using System;
    using System.IO;

    /// <summary>
    /// Files of the agent home (ProgramData\DotNetAgent) that the bulk installer reads and writes.
    /// </summary>
    public static class Utility
    {
        private static string AgentHomePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetAgent"); }
        }

        public static string CalteRioConfPath
        {
            get { return Path.Combine(AgentHomePath, "calterio.conf"); }
        }

        public static string AppFiltersConfPath
        {
            get { return Path.Combine(AgentHomePath, "appfilter.conf"); }
        }

        /// <summary>
        /// The hosts saved for a later install, keyed by machine name.
        /// </summary>
        public static string APMHostsPath
        {
            get { return Path.Combine(AgentHomePath, "apmhosts.json"); }
        }
    }
}
