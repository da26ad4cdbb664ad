/*
 * Tracks a method exactly as DefaultTracker does, except that metric recording is passed on only
 * when this tracker is the transaction's root. A nested instance therefore records no duration
 * metric.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers
{
    public class CustomMethodTracker : DefaultTracker, ICustomMethodTracker
    {
        public CustomMethodTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            :base(transaction, signature, metricManager)
        { }

        public override void TrackMetric(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
            if (IsRootTracker)
            {
                base.TrackMetric(transactionMetricData, config);
            }
        }
    }
}
