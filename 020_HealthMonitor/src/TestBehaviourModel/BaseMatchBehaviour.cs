using System;
using HealthMonitor.Interfaces;
using HealthMonitor.Constants;
using HealthMonitor.TestAttributes;


namespace HealthMonitor.TestBehaviourModel
{
    #region Match behaviour

    /// <summary>
    /// Match behaviours always pass true as checkExistence to the base. Whether a match or a
    /// non-match is expected is held in MatchValue instead.
    /// </summary>
    public class BaseMatchBehaviour : BasePresenceBehaviour, IMatchBehaviour
    {
        private bool matchValue;

        public bool MatchValue
        {
            get
            {
                return this.matchValue;
            }
            set
            {
                // The setter is public, so the expectation can change after construction.
                this.matchValue = value;
            }
        }

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// 
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="matchValue">True for validating a match, 
        /// false for no match.</param>
        public BaseMatchBehaviour(string behaviourName,
            bool matchValue = true) :
            base(behaviourName, true)
        {
            this.matchValue = matchValue;
        }
    }
    #endregion
}
