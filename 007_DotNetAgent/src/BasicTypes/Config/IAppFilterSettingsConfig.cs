/*
 * Application filter settings: a read-only map of monitored names, a UseAppFilter switch and a
 * skip test by application name.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IAppFilterSettingsConfig : IConfig
    {
        IReadOnlyStringDictionary MonitoredAppNames { get; }

        bool UseAppFilter { get; }

        bool IsSkipApplication(string appName);
    }
}
