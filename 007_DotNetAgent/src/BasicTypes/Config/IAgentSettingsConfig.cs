/*
 * General agent settings: a protocol switch, the application name, a float ApdexT and an int
 * MaxMonitors.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IAgentSettingsConfig
    {
        bool HttpsProtocol { get; }

        string ApplicationName { get; }

        float ApdexT { get; }

        int MaxMonitors { get; }
    }
}
