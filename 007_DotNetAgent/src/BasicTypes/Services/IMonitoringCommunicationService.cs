/*
 * Combines sending with the agent communication service, adds SendData by operation name and
 * events for connection success and failure, and exposes the monitoring service configuration.
 */
using System;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;


namespace DotNetAgent.BasicTypes.Services
{
    public interface IMonitoringCommunicationService : ISender, IAgentCommunicationService
    {
        ICommunicationStatus SendData(string operation, object data);

        event EventHandler<InstanceEventArgs> AgentInstanceConnected;
        event EventHandler<InstanceEventArgs> AgentInstanceConnectionFailed;

        IMonitoringServiceConfig MonitorConfig { get; }
    }
}
