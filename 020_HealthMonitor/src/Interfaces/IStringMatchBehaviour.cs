/*
 * String match behaviour adding IgnoreCase and Trim flags on top of IMatchBehaviour's presence and
 * match flags.
 */
namespace HealthMonitor.Interfaces
{
    public interface IStringMatchBehaviour : IMatchBehaviour,
                                             IPresenceBehaviour,
                                             ITestBehaviour,
                                             INamedModel
    {
        bool IgnoreCase { get; }
        bool Trim { get; }

    }
}
