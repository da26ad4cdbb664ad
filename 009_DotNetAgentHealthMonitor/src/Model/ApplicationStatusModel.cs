/*
 * Snapshot of agent installation and service state plus the server communication status, all set
 * through the constructor and still writable afterwards.
 */
using DotNetAgent.HealthMonitor.Interfaces;

namespace DotNetAgent.HealthMonitor.Model
{
    public class ApplicationStatusModel : IApplicationStatus
    {
        public ApplicationStatusModel(bool isInstalled, bool isExporterInstalled, bool isServiceRunning, bool isExporterServiceRunning, bool isAppFilterUsed, ICommunicationStatus status)
        {
            this.IsInstalled = isInstalled;
            this.IsExporterInstalled = isExporterInstalled;
            this.IsServiceRunning = isServiceRunning;
            this.IsExporterServiceRunning = isExporterServiceRunning;
            // The flags are stored as given; nothing here ties IsServiceRunning to IsInstalled.
            this.IsAppFilterUsed = isAppFilterUsed;
            this.CommunicationStatus = status;

        }

        public ICommunicationStatus CommunicationStatus { get; set; }

        public bool IsInstalled { get; set; }

        public bool IsExporterInstalled { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until a caller assigns it.
        /// </summary>
        public string InstalledVersion { get; set; }

        public bool IsServiceRunning { get; set; }

        public bool IsExporterServiceRunning { get; set; }

        public bool IsAppFilterUsed { get; set; }
    }
}
