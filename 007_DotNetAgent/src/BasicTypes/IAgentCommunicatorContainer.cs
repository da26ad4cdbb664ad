/*
 * Holds communicators: add one, or swap one by Type while passing the communicator being replaced.
 */
namespace DotNetAgent.BasicTypes
{
    using System;

    public interface IAgentCommunicatorContainer
    {
        void ChangeAgentCommunicator(Type typeOfCommunicator, IAgentCommunicator prevCommunicator);

        void AddAgentCommunicator(IAgentCommunicator communicator);
    }
}
