using DotNetAgent.HealthMonitor.Util.Cloud;
using DotNetAgent.Util;

namespace DotNetAgent.HealthMonitor.Interfaces
{
    /// <summary>
    /// Interface to represent the Application. Contains the Application Status.
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// Gets the Application Status.
        /// </summary>
        IApplicationStatus Status { get; }
    }
}
