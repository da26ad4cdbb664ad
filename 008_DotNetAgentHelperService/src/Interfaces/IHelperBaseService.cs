/*
 * Declares a monitoring service host contract that also exposes a service name.
 */
using DotNetAgent.BasicTypes;

namespace DotNetAgent.HelperService.Interfaces
{
    public interface IHelperBaseService : IMonitoringServiceHost
    {
        string ServiceName { get; }
    }
}
