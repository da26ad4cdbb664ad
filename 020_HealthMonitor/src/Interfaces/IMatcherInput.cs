/*
 * Named test input pairing a generic key with an expected value.
 */
namespace HealthMonitor.Interfaces
{
    public interface IMatcherInput<TKey, TValue> : ITestCaseInput,
                                                   INamedModel
    {
        TKey Key { get; }
        TValue Value { get; }

    }
}
