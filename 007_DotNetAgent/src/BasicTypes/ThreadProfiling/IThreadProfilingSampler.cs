/*
 * Contract for a sampler, itself an IAgentCommunicator, that runs for a duration at a sampling
 * interval (both in seconds) and can be stopped, reset or reconfigured with new values. Threads
 * are added as Thread objects but removed by integer id only.
 */
using System.Threading;

using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.ThreadProfiling
{
    public interface IThreadProfilingSampler : IAgentCommunicator
    {
        bool IsRunning { get;}

        void Run(IConfigurationManager configManager, int durationInSec, int samplingIntervalInSec);

        void Stop();

        void Reset();

        void AddCurrentThread(Thread currentThread);

        void RemoveCurrentThread(int threadId);

        void ResetConfiguration(int durationInSec, int samplingIntervalInSec);
    }
}
