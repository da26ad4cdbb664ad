namespace HealthMonitor.Interfaces {
    /// <summary>
    /// A named setting that a test case looks up by type while it runs.
    /// </summary>
    public interface ITestBehaviour : INamedModel {
    }
}
