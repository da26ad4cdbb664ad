using HealthMonitor.Enumerations;

namespace HealthMonitor.Interfaces {
    /// <summary>
    /// Filters applied to event log entries; a null filter value means that criterion is not
    /// applied.
    /// </summary>
    public interface IEventViewerBehaviour : ITestBehaviour,
                                             INamedModel {
        /// <summary>
        /// Gets the type of the filter.
        /// </summary>
        /// <value>The type of the filter.</value>
        MemberType FilterType { get; }
        /// <summary>
        /// Gets the status filter.
        /// </summary>
        /// <value>The status filter.</value>
        EventStatus? StatusFilter { get; }
        /// <summary>
        /// Gets the event identifier filter.
        /// </summary>
        /// <value>The event identifier filter.</value>
        int? EventIDFilter { get; }
        /// <summary>
        /// Gets the source filter.
        /// </summary>
        /// <value>The source filter.</value>
        string SourceFilter { get; }
    }
}
