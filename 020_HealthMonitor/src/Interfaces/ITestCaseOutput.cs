namespace HealthMonitor.Interfaces {
    /// <summary>
    /// Test case output interface.
    /// </summary>
    public interface ITestCaseOutput : INamedModel {
        /// <summary>
        /// Holds the exception of a failed run; null when the run completed without one.
        /// </summary>
        IException TestError { get; }
        /// <summary>
        /// Gets a value indicating whether the test is passed/failed.
        /// </summary>
        /// <value><c>true</c> if passed; <c>false</c> otherwise.</value>
        /// null is returned if the status is not known.
        bool? Status { get; set; }
        /// <summary>
        /// Gets an additional info regarding the results.
        /// e.g. summary will be set in the report.
        /// </summary>
        /// <returns>The result.</returns>
        string GetResult();
        /// <summary>
        /// Gets the data.
        /// The data will be included in the report.
        /// </summary>
        /// <returns>The data.</returns>
        string GetData();
    }
}
