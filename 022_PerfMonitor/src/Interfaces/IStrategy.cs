namespace PerfMonitor.Interfaces
{
    /// <summary>
    /// Represents a format of strategy.
    /// </summary>
    public interface IStrategy
    {
        /// <summary>
        /// Turns the manager's data into text for the given instance; the config export passes an
        /// empty name.
        /// </summary>
        string Export(IMetricManager metricManager, string instanceName);
    }
}
