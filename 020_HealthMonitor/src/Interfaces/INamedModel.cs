namespace HealthMonitor.Interfaces {
    /// <summary>
    /// Base of most contracts, so test cases, inputs and outputs carry a name.
    /// </summary>
    public interface INamedModel {
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        string Name { get; }
    }
}
