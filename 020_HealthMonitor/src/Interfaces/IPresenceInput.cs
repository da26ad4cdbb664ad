/*
 * Named test input identified only by a generic key, without a value.
 */
namespace HealthMonitor.Interfaces
{
    public interface IPresenceInput<TKey> : ITestCaseInput,
                                           INamedModel
    {
        TKey Key { get; }
    }
}
