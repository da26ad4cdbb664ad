using System;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.Constants;

namespace HealthMonitor.TestBehaviourModel
{
    #region Targets Behaviour

    /// <summary>
    /// Defines a behaviour for targets test case.
    /// </summary>
    [Type(TestCaseConstants.TARGETS)]
    public class TargetsBehaviour : BaseTestCaseBehaviour, ITargetsBehaviour
    {
        /// <summary>
        /// The list of targets.
        /// </summary>
        public string[] Targets { get; private set; }
        public string TargetType { get; private set; }

        /// <summary>
        /// Defaults to process targets. With no params arguments, Targets is an empty array, not
        /// null.
        /// </summary>
        public TargetsBehaviour(string behaviourName)
            : this(behaviourName, 
            TargetTypes.PROCESS)
        {
        }
        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// 
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="targetType">The type of the targets.</param>
        /// <param name="targets">The list of targets.</param>
        public TargetsBehaviour(string behaviourName, 
            string targetType, 
            params string[] targets)
            : base(behaviourName)
        {
            this.TargetType = targetType;
            // The params array is kept by reference. If a caller passes an explicit array and
            // later changes it, Targets changes too; an explicit null is stored as null.
            this.Targets = targets;
        }
    }

    #endregion
}
