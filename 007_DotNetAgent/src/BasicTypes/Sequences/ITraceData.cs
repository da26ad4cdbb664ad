/*
 * A stored trace's duration, exception count and reason; CanDrop takes the same three kinds of
 * value for a candidate trace.
 */
namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITraceData
    {
        double Duration { get; }
        long ExceptionCount { get; }

        StackTraceTypes TraceReason { get; }

        bool CanDrop(StackTraceTypes newTraceReason, double newDuration, long newExceptionCount);
    }
}
