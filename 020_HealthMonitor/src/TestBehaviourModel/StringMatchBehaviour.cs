using System;
using HealthMonitor.Interfaces;
using HealthMonitor.Constants;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestBehaviourModel
{
    #region Match behaviour

    /// <summary>
    /// Defines a basic match behaviour.
    /// </summary>
    [Type(TestCaseConstants.STRINGMATCH)]
    public class StringMatchBehaviour : BaseMatchBehaviour
    {
        /// <summary>
        /// Specifies if it needs to ignore case.
        /// </summary>
        private bool ignoreCase;

        /// <summary>
        /// Specifies if it needs to trim.
        /// </summary>
        private bool trimExcess;

        /// <summary>
        /// Specifies if it needs to ignore case.
        /// </summary>
        public bool IgnoreCase
        {
            get
            {
                return this.ignoreCase;
            }

            private set
            {
                this.ignoreCase = value;
            }
        }

        /// <summary>
        /// Specifies if it needs to trim.
        /// </summary>
        public bool Trim
        {
            // Backed by trimExcess; the property name differs from both the field and the
            // constructor parameter.
            get
            {
                return this.trimExcess;
            }

            private set
            {
                this.trimExcess = value;
            }
        }

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// 
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="ignoreCase">True to ignore case, false otherwise.</param>
        /// <param name="trimExcess">True to trim excess, false otherwise.</param>
        /// <param name="matchValue">True for validating string present, 
        /// false for string not present.</param>
        public StringMatchBehaviour(string behaviourName,
            bool ignoreCase = false,
            bool trimExcess = true,
            bool matchValue = true)
            : base(behaviourName, matchValue)
        {
            // Defaults are case-sensitive, trimming on, and expecting a match. matchValue goes to
            // BaseMatchBehaviour, whose MatchValue stays publicly settable. IgnoreCase and Trim
            // have private setters and are fixed after construction.
            this.ignoreCase = ignoreCase;
            this.trimExcess = trimExcess;
        }
    }
    #endregion
}
