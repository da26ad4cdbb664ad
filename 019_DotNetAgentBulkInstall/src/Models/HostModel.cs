/*
 * Holds one host's machine name, OS, message, install status and install task status. The
 * constructor takes message before both statuses, which is a different order from the properties.
 */
namespace DotNetAgent.BulkInstall.Models
{
    using DotNetAgent.BulkInstall.Enums;

    public class HostModel
    {
        
        public HostModel(string machineName,string os,string message,InstallStatus status, InstallTaskStatus installTaskStatus)
        {
            MachineName = machineName;
            OS = os;
            Status = status;
            InstallTaskStatus = installTaskStatus;
            Message = message;
        }
        public string MachineName { get; set; }
        public string OS { get; set; }
        public InstallStatus Status { get; set; }
        public InstallTaskStatus InstallTaskStatus { get; set; }
        public string Message { get; set; }
    }
}
