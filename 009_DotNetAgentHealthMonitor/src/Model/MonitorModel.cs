/*
 * Describes one monitored application or service: its names and type, process and Windows service
 * state, and a replaceable status object that also carries its log level.
 */
using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Interfaces;

namespace DotNetAgent.HealthMonitor.Model
{
    public class MonitorModel : IMonitor
    {
        /// <summary>
        /// Leaves ServiceName null; the five-argument overload also sets it.
        /// </summary>
        public MonitorModel(string name, string fullName, string applicationType,IMonitorStatus status)
        {
            this.Name = name;            
            this.FullName = fullName;
            this.Status = status;
            this.ApplicationType = applicationType;
        }

        public MonitorModel(string name, string fullName, string serviceName, string applicationType,IMonitorStatus status)
        {
            this.Name = name;            
            this.FullName = fullName;
            this.ServiceName = serviceName;
            this.Status = status;
            this.ApplicationType = applicationType;
        }

        /// <summary>
        /// Has the same effect as assigning Status, and LogLevel afterwards reads and writes
        /// through the new status.
        /// </summary>
        public void UpdateStatus(IMonitorStatus status)
        {
            this.Status = status;
        }

        public void RefreshAllProperties()
        {

        }
               

        /// <summary>
        /// Not set by either constructor, and neither are ProcessStatus, MonitorFolderPath and
        /// WindowsServiceStatus.
        /// </summary>
        public string ID { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }
        public string ServiceName { get; set; }

        /// <summary>
        /// Delegates to Status.LogLevel. With a null Status the getter returns null and the setter
        /// drops the value, so set a status before setting a level.
        /// </summary>
        public string LogLevel
        {
            get { return this.Status == null ? null : this.Status.LogLevel; }
            set 
            {
                if (this.Status != null)
                {
                    this.Status.LogLevel = value;
                }
            }
        }

        public IProcessStatus ProcessStatus { get; set; }

        public IMonitorStatus Status { get; set; }

        public string MonitorFolderPath { get; set; }

        public WindowsServiceStatus WindowsServiceStatus { get; set; }

        public string ApplicationType { get; set; }
    }
}
