/*
 * Sequence tracking settings: an enable switch, float STT and metric interval, long component and
 * CPU time thresholds, a CPU capture switch and a duplicate flag.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface ISequenceTrackConfig
    {
        bool IsSTEnabled { get; }

        float STT { get; }

        float TrackMetricInterval { get; }

        long ComponentTraceThreshold { get; }

        long CPUTimeThreshold { get; }

        bool CPUTimeCaptureEnabled { get; }

        bool TransactionTraceDuplicate { get; }
    }
}
