namespace HealthMonitor.Interfaces {
    /// <summary>
    /// A named input that a test case runs on.
    /// </summary>
    public interface ITestCaseInput : INamedModel {
    }
}
