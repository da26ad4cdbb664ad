/*
 * Behaviour settings for an access test, with separate read and write flags.
 */
namespace HealthMonitor.Interfaces
{
    public interface IAccessBehaviour : ITestBehaviour,
                                        INamedModel
    {
        bool Read { get; }
        bool Write { get; }
    }
}
