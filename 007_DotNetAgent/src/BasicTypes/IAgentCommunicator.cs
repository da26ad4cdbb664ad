/*
 * A source of data to send: whether it can communicate, its operation name, the list of protocol
 * writers it produces, and Clear.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Protocol;
    using System.Collections.Generic;

    public interface IAgentCommunicator
    {
        bool CanCommunicate { get; }

        string Operation { get; }

        List<IProtocolWriter> Communicate();

        void Clear();
    }
}
