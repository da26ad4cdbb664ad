/*
 * Behaviour exposing CheckExistence; ServiceStatusTestCase copies it into its absent flag.
 */
namespace HealthMonitor.Interfaces {
    public interface IPresenceBehaviour : ITestBehaviour,
                                         INamedModel {
        bool CheckExistence { get; }
    }
}
