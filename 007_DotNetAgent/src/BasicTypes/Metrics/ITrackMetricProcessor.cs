namespace DotNetAgent.BasicTypes.Metrics
{
    using DotNetAgent.BasicTypes.Sequences;
    using DotNetAgent.BasicTypes.Trackers;
    using DotNetAgent.BasicTypes.Config;

    /// <summary>
    /// Processes metrics of type ITrackMetricProcessor.
    /// </summary>
    public interface ITrackMetricProcessor : IProcessor
    {
        /// <summary>
        /// Return the root tracker
        /// </summary>
        IRootTracker RootTracker { get; }

        /// <summary>
        /// Track metrics for a method call
        /// </summary>
        /// <param name="rootTracker"> taken for tracking metrics </param>
        /// <param name="config"> configuration instance </param>
        void TrackMetric(IRootTracker rootTracker, IAgentConfig config);
    }
}
