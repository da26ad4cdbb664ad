/*
 * Binds the base container's static registries to ITestCaseInput; its own constructor and
 * Initialize add nothing.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.Containers
{
    public class TestCaseInputContainer : BaseContainer<ITestCaseInput>
    {
        public TestCaseInputContainer() : base()
        {

        }

        private void Initialize()
        {
        }
    }
}
