/*
 * Read-only trace data: instance id, transaction name and a long start time in milliseconds.
 */
namespace DotNetAgent.BasicTypes.DistributedTracing
{
    public interface IDistributedTraceData
    {
        string InstanceId { get; }

        string TransactionName { get; }

        long StartTimeInMilliSeconds { get; }
    }
}
