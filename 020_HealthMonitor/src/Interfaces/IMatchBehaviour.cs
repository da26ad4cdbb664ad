/*
 * Presence behaviour plus MatchValue; when false, ServiceStatusTestCase inverts its comparison
 * result.
 */
namespace HealthMonitor.Interfaces
{
    public interface IMatchBehaviour : IPresenceBehaviour,
                                       ITestBehaviour,
                                       INamedModel
    {
        bool MatchValue { get; }

    }
}
