using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Util;
using DotNetAgent.HealthMonitor.Util.Cloud;
using System.Windows;

namespace DotNetAgent.HealthMonitor.Interfaces
{
    /// <summary>
    /// Interface to represent the Monitor. Contains the Monitor Status.
    /// </summary>
    public interface IMonitor
    {
        /// <summary>
        /// Gets or sets the ID of the Monitor.
        /// </summary>
		string ID { get; set; }

        /// <summary>
        /// Gets the Name of the Monitor.
        /// </summary>
		string Name { get; }

        /// <summary>
        /// Gets the Application type.
        /// </summary>
        string ApplicationType { get; }

        /// <summary>
        /// Gets the MonitorFolderPath.
        /// </summary>
        string MonitorFolderPath { get; }

        /// <summary>
        /// Determines the log level to be used by the Agent.
        /// </summary>
        string LogLevel { get; set; }

        /// <summary>
        /// Gets the Monitor Status.
        /// </summary>
        IMonitorStatus Status { get; }

        /// <summary>
        /// Updates the Monitor Status.
        /// </summary>
        /// <param name="status"></param>
		void UpdateStatus(IMonitorStatus status);

        /// <summary>
        /// Gets the Windows Service Status.
        /// </summary>
        WindowsServiceStatus WindowsServiceStatus { get; }

        /// <summary>
        /// Refreshes All the Dynamic properties (whose value changes on Timer).
        /// </summary>
        void RefreshAllProperties();
    }
}
