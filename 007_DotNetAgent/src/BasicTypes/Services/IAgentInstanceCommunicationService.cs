/*
 * Adds events for an agent instance connecting, needing a configuration refresh and shutting down.
 */
using System;



namespace DotNetAgent.BasicTypes.Services
{
    public interface IAgentInstanceCommunicationService : IAgentCommunicationService
    {
        event EventHandler<InstanceEventArgs> AgentInstanceConnected;
        event EventHandler<System.EventArgs> RefreshConfigurationNeeded;
        event EventHandler<System.EventArgs> AgentInstanceShutDown;
    }
}
