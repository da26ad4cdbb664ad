/*
 * Wraps one application status, set at construction and replaceable through the public setter.
 */
using DotNetAgent.HealthMonitor.Interfaces;

namespace DotNetAgent.HealthMonitor.Model
{
    public class ApplicationModel : IApplication
    {
        public ApplicationModel(IApplicationStatus status)
        {
            this.Status = status;
        }

        public IApplicationStatus Status { get; set; }
    }
}
