using System.Windows;
using DotNetAgent.HealthMonitor.Enumerations;

namespace DotNetAgent.HealthMonitor.Interfaces
{
    /// <summary>
    /// Interface containing dynamic properties (whose value changes on Timer) for monitoring the MSI Monitor.
    /// </summary>
    public interface IMonitorStatus
    {
        /// <summary>
        /// Tells whether the Agent is alive or not.
        /// </summary>
        bool IsAlive { get; }

        /// <summary>
        /// Highest level of agent tracing needed for debugging.
        /// </summary>
         string LogLevel { get; set; }

        /// <summary>
        /// Gives the status of the Monitor. Determines if this monitor is active or not.
        /// </summary>
        MonitorStatus Status { get; set; }
		
        /// <summary>
        /// Tells whether Application License Count is Exceeded or Not.
        /// </summary>
		Visibility IsLicenseExceeded { get; }
    }
}
