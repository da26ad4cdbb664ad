/*
 * A settable IsAlive flag, inherited by IMonitoringService.
 */
namespace DotNetAgent.BasicTypes
{
    public interface IThreadAliveReporter
    {
        bool IsAlive { get; set; }
    }
}
