using System;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.Constants;

namespace HealthMonitor.TestBehaviourModel
{

    #region Ping Behaviour
    /// <summary>
    /// Defines a class that specifies the behaviour for ping
    /// test.
    /// </summary>
    [Type(TestCaseConstants.PING)]
    public class PingTestBehaviour : BaseTestCaseBehaviour
    {
        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="timeout">The time within which the ping needs to complete.</param>
        /// <param name="ttl">The number of hops.</param>
        /// <param name="fragment">True to allow fragmenting the data.</param>
        public PingTestBehaviour(string behaviourName,
            int timeout = 120,
            int ttl = 128,
            bool fragment = false)
            : base(behaviourName)
        {
            // Defaults are a 120 ms timeout, a TTL of 128 and no fragmentation. Values are not
            // range-checked here, so a zero or negative timeout is stored as given.
            this.TimeOut = timeout;
            this.TTL = ttl;
            this.Fragment = fragment;
        }
        /// <summary>
        /// The time within which the ping needs to complete(in milliseconds).
        /// </summary>
        public int TimeOut
        {
            get;
            // Private setters keep all three values fixed once constructed.
            private set;
        }

        /// <summary>
        /// The number of hops for which the ping needs to go.
        /// </summary>
        public int TTL
        {
            get;
            private set;
        }
        /// <summary>
        /// Specifies if the data needs to be fragmented or not.
        /// </summary>
        public bool Fragment
        {
            get;
            private set;
        }
    }

    #endregion
}
