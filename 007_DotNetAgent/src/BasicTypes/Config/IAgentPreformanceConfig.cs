/*
 * Read-only tuning values for metric and trace collection: thresholds with rest intervals, bucket
 * sizes for four stores, an optimisation switch, a switch named DisableFinishSequence, and a
 * minimum trace threshold. IAgentConfig inherits this interface under this exact name.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface IAgentPreformanceConfig
    {
        int MetricCollectionThreshold { get; }

        int MetricCollectionRestInterval { get; }

        int TraceCollectionThreshold { get; }

        int TraceCollectionRestInterval { get; }

        bool EnableMetricTraceCollectionOptimisation { get; }

        int MetricStoreBucketSize { get; }

        int BgMetricStoreBucketSize { get; }

        int DbMetricStoreBucketSize { get; }

        int TransactionStoreBucketSize { get; }

        bool DisableFinishSequence { get; }

        int TraceCollectionThresholdMin { get; }
    }
}
