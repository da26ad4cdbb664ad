/*
 * Named test input for an access test, carrying the path to check.
 */
namespace HealthMonitor.Interfaces
{
    public interface IAccessInput : ITestCaseInput,
                                    INamedModel
    {
        string Path { get; }

    }
}
