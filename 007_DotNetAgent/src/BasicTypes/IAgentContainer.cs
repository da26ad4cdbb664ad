/*
 * Exposes agent instance managers in a Dictionary keyed by string.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Managers;
    using System.Collections.Generic;

    public interface IAgentContainer
    {
        Dictionary<string, IAgentInstanceManager> AgentMap { get; }
    }
}
