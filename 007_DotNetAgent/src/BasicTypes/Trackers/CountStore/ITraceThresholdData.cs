/*
 * Declares a contract with two long counters, for external components and exceptions.
 */
namespace DotNetAgent.BasicTypes.Trackers.CountStore
{
    public interface ITraceThresholdData
    {
        long ExternalComponentCount { get; set; }
        long ExceptionCount { get; set; }
    }
}
