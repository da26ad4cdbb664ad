/*
 * A protocol variant reporting whether its connection succeeded and whether its service was
 * created.
 */
namespace DotNetAgent.BasicTypes.Protocol
{
    public interface IIPCProtocol : ICommunicationProtocol
    {
        bool IsConnectionSucessful { get; }

        bool IsServiceCreated { get; }
    }
}
