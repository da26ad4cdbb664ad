using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Util;

namespace DotNetAgent.HealthMonitor.Interfaces
{
    /// <summary>
    /// Interface containing dynamic properties (whose value changes on Timer) for monitoring the Application.
    /// </summary>
    public interface IApplicationStatus
    {
        /// <summary>
        /// Gets the Communication Status.
        /// </summary>
        ICommunicationStatus CommunicationStatus { get; }

        /// <summary>
        /// Tells whether the Application is Installed or not.
        /// </summary>
        bool IsInstalled { get; }

        /// <summary>
        /// Tells whether the Exporter is Installed or not.
        /// </summary>
        bool IsExporterInstalled { get; }
     
        /// <summary>
        /// Installed version of Application.
        /// </summary>
        string InstalledVersion { get; set; }

        /// <summary>
        /// Tells whether the Service of the Application is Running or not.
        /// </summary>
		bool IsServiceRunning { get; }

        /// <summary>
        /// Tells whether the Exporter Service of the Application is Running or not.
        /// </summary>
        bool IsExporterServiceRunning { get; }

        /// <summary>
        /// Tells whether the Application has Filter or not.
        /// </summary>
        bool IsAppFilterUsed { get; }
    }
}
