/*
 * Binds the base container's static registries to ITestCaseOutput; its own constructor and
 * Initialize add nothing.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.Containers
{
    public class TestCaseOutputContainer : BaseContainer<ITestCaseOutput>
    {
        public TestCaseOutputContainer() : base()
        {

        }

        private void Initialize()
        {
        }
    }
}
