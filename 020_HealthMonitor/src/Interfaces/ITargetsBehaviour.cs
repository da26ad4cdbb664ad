/*
 * Behaviour naming a set of target strings and a single target type string.
 */
namespace HealthMonitor.Interfaces
{
    public interface ITargetsBehaviour : ITestBehaviour,
                                         INamedModel
    {
        string[] Targets { get; }
        string TargetType { get; }

    }
}
