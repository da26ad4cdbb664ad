namespace DotNetAgent.BasicTypes.Managers
{
    using DotNetAgent.BasicTypes.Trackers;

    /// <summary>
    /// Marker interface for all ITrackerManager instances that are responsible for 
    /// tracking individual method in the Sequences.
    /// These can be stateless per thread instances.
    /// </summary>
    public interface ITrackerManager
    {
        /// <summary>
        /// Factory used to create the trackers for a sequence.
        /// </summary>
        ITrackerFactory TrackerFactory { get; }
    }
}
