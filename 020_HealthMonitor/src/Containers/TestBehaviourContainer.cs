/*
 * Binds the base container's static registries to ITestBehaviour; its own constructor and
 * Initialize add nothing.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.Containers
{
    public class TestBehaviourContainer : BaseContainer<ITestBehaviour>
    {
        public TestBehaviourContainer() : base()
        {

        }

        private void Initialize()
        {
        }
    }
}
