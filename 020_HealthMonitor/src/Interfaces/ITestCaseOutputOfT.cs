namespace HealthMonitor.Interfaces {
    /// <summary>
    /// Test case output generic implementation.
    /// </summary>
    public interface ITestCaseOutput<T> : ITestCaseOutput,
                                            INamedModel {
        /// <summary>
        /// Typed result of the run, such as the ping reply or service status.
        /// </summary>
        T Result { get; }
    }
}
