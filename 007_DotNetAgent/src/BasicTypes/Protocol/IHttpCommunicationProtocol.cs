/*
 * A protocol variant carrying settable collector info plus read-only agent instance info and a
 * configuration manager.
 */
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Protocol
{
    public interface IHttpCommunicationProtocol : ICommunicationProtocol
    {
        ICollectorInfo CollectorInfo { get; set; }

        IAgentInstanceInfo AgentInstanceInfo { get; }

        IConfigurationManager ConfigManager { get; }

    }

}
