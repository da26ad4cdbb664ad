/*
 * Sends general and thread profile data from a communicator, and sends exceptions; each call also
 * takes untyped extra info.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Exceptions;

    public interface ISender
    {
        void Send(IAgentCommunicator agentCommunicator, object addnInfo);

        void SendThreadProfileData(IAgentCommunicator agentCommunicator, object addnInfo);

        void SendException(IException exception, object addnInfo);
    }
}
