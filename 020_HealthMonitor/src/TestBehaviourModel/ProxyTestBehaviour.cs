/*
 * Proxy behaviour registered under "Proxy". It fixes a method name (default "GET") and a timeout
 * (default 5000) at construction; both setters are private.
 */
using System;

using HealthMonitor.Interfaces;

namespace HealthMonitor.TestBehaviourModel
{
    [HealthMonitor.TestAttributes.Type("Proxy")]
    public class ProxyTestBehaviour : BaseTestCaseBehaviour
    {
        private string method;

        public string Method
        {
            get
            {
                return method;
            }

            private set
            {
                method = value;
            }
        }

        public int TimeOut
        {
            get;
            private set;
        }

        public ProxyTestBehaviour(string behaviourName, string method = "GET", int timeOut = 5000) : base(behaviourName)
        {
            Method = method;
            TimeOut = timeOut;
        }
    }
}
