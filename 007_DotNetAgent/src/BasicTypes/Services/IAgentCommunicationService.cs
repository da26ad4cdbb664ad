/*
 * A startable service exposing its communication protocol, the current communication status and
 * whether the connection succeeded, with Connect and a way to replace the status.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.BasicTypes.Services
{



    public interface IAgentCommunicationService : IService
    {
        bool IsConnectionSucessful { get; }

        ICommunicationProtocol CommProtocol { get; }      
        ICommunicationStatus CommunicationStatus { get; }

        void Connect(object param);

        void UpdateStatus(ICommunicationStatus status);
    }
}
