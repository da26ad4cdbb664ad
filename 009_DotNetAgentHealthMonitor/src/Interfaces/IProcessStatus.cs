using System;

namespace DotNetAgent.HealthMonitor.Interfaces
{
    /// <summary>
    /// Interface containing dynamic properties (whose value changes on Timer) for the processes.
    /// </summary>
	public interface IProcessStatus
	{
        /// <summary>
        /// Gets the Process ID.
        /// </summary>
		string ProcessID { get; }

        /// <summary>
        /// Gets the Process Name.
        /// </summary>
		string ProcessName { get; }

        /// <summary>
        /// Tells whether the Process has Profiler Environment or not.
        /// </summary>
		bool HasProfilerEnvironment { get; }

        /// <summary>
        /// Tells whether the Profiler is loaded for that process or not.
        /// </summary>
		bool HasProfilerLoaded { get; }
    }
}
