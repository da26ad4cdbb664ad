/*
 * Monitored app names, plus a skip test that takes both a process name and a version.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IStandaloneAppConfig : IConfig
    {
        IReadOnlyStringDictionary MonitoredAppNames { get; }

        bool IsSkipApplication(string processName, string version);
    }
}
