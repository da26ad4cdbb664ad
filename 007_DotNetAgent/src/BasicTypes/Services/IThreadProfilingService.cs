/*
 * Thread profiling service with regular starts and timed on-demand starts, per-thread
 * registration, sending of collected methods and reset.
 */
namespace DotNetAgent.BasicTypes.Services
{
    public interface IThreadProfilingService : IService
    {

        void StartRegularProfiling(object param);
        void StartOnDemandProfiling(int profilingDurationInSec);

        void AddCurrentThread();

        void RemoveCurrentThread();

        void SendThreadMethods();

        void Reset();
    }
}
