/*
 * Records one process's ID and name and two flags, whether the profiler environment is present and
 * whether the profiler is loaded, stored exactly as passed.
 */
using DotNetAgent.HealthMonitor.Interfaces;

namespace DotNetAgent.HealthMonitor.Model
{
    public class ProcessStatusModel : IProcessStatus
    {
        public ProcessStatusModel(string processID, string processName, bool hasProfilerEnvironment, bool hasProfilerLoaded)
        {
            this.ProcessID = processID;
            this.ProcessName = processName;
            this.HasProfilerEnvironment = hasProfilerEnvironment;
            this.HasProfilerLoaded = hasProfilerLoaded;
        }

        /// <summary>
        /// Kept as a string, not an int.
        /// </summary>
        public string ProcessID { get; set; }

        public string ProcessName { get; set; }

        public bool HasProfilerEnvironment { get; set; }

        public bool HasProfilerLoaded { get; set; }
    }
}
