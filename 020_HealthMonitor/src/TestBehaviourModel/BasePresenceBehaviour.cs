/*
 * Presence behaviour registered under the "Presence" key. It adds a mutable CheckExistence flag to
 * the named base behaviour; the flag is true unless the constructor is told otherwise.
 */
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using System;

namespace HealthMonitor.TestBehaviourModel
{
    [Type("Presence")]
    public class BasePresenceBehaviour : BaseTestCaseBehaviour, IPresenceBehaviour
    {
        private bool checkExistence;

        public bool CheckExistence
        {
            get
            {
                return checkExistence;
            }

            set
            {
                checkExistence = value;
            }
        }

        public BasePresenceBehaviour(string behaviourName, bool checkExistence = true) : base(behaviourName)
        {
            CheckExistence = checkExistence;
        }
    }
}
