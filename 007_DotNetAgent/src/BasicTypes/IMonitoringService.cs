/*
 * A monitoring service with config and communication parts, bool-returning Initialize, Start and
 * Record, a void Stop, and the IsAlive flag from IThreadAliveReporter.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Services;

    public interface IMonitoringService : IThreadAliveReporter
    {
        IMonitoringServiceConfig Config { get; }

        IMonitoringCommunicationService Communication { get; }

        bool Initialize();

        bool Start();

        void Stop();

        bool Record();
    }
}
