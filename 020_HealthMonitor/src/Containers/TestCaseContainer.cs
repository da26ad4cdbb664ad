using HealthMonitor.Exceptions;
using HealthMonitor.Interfaces;

namespace HealthMonitor.Containers
{
    /// <summary>
    /// Represents a container of test cases
    /// </summary>
    public class TestCaseContainer : BaseContainer<ITestCase>
    {
        /// <summary>
        /// Creates an empty container.
        /// </summary>
        public TestCaseContainer()
        {
        }

        private void Initialize()
        {
        }
    }
}
