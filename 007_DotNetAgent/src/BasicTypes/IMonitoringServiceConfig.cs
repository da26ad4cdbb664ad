/*
 * Monitor settings: type, two config file paths, an enable switch, a long interval, an operations
 * URL, operation names, and a read-only map from operation to API string.
 */
namespace DotNetAgent.BasicTypes
{
    using System.Collections.Generic;

    public interface IMonitoringServiceConfig
    {
        string MonitorType { get; }

        string ConfigFile { get; }

        string CollectorConfigFile { get; }

        bool Enabled { get; }

        long Interval { get; }

        string OperationsUrl { get; }

        IEnumerable<string> Operations { get; }

        IReadOnlyDictionary<string, string> OperationAPIs { get; }
    }
}
