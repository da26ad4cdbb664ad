/*
 * Root behaviour class that holds only a mutable name; the other behaviour models derive from it
 * and pass their name through this constructor.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.TestBehaviourModel
{
    public class BaseTestCaseBehaviour : ITestBehaviour
    {
        private string behaviourName;

        public string Name
        {
            get
            {
                return behaviourName;
            }

            set
            {
                behaviourName = value;
            }
        }

        public BaseTestCaseBehaviour(string behaviourName)
        {
            this.behaviourName = behaviourName;
        }
    }
}
