/*
 * Windows service filter: monitored service names, an enable switch and a skip test by process
 * name and version.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IWindowsAppFilterConfig : IConfig
    {
        IReadOnlyStringDictionary MonitoredServiceNames { get; }

        bool EnableWindowsService { get; }

        bool IsSkipService(string processName, string version);
    }
}
