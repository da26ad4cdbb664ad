/*
 * Base transport contract: initialize with an instance name, connect, send general data,
 * thread-profile data, exceptions and agent configuration, then stop. Every send returns an
 * ICommunicationStatus except SendAgentConfig, which returns nothing, so its outcome is not
 * reported to the caller.
 */
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.BasicTypes.Protocol
{
    public interface ICommunicationProtocol
    {
        IResponseManager ResponseManager { get; }

        void Initialize(string instanceName);

        ICommunicationStatus Connect(object param);

        object GetConnectionInfo(string applicationName, object param);
        
        ICommunicationStatus Send(object data);

        ICommunicationStatus Send(string operation, object data, object additionalInfo);

        ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo);

        ICommunicationStatus SendException(object data, object additionalInfo);

        void SendAgentConfig(object data, object additionalInfo);

        void Stop(object param);

        
    }
}
