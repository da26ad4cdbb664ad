/*
 * Read-only server host and port, a float collection interval, a proxy switch, and proxy host,
 * port, user and password.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IApmConfig
    {
        string ApmHost { get; }

        int ApmPort { get; }

        float DataCollectionInterval { get; }

        bool IsBehindProxy { get; }

        string ProxyServerHost { get; }

        int ProxyServerPort { get; }

        string ProxyAuthUser { get; }

        string ProxyAuthPassword { get; }
    }
}
