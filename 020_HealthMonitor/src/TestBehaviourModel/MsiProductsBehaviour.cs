using System;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.Constants;

namespace HealthMonitor.TestBehaviourModel
{
    #region Presence behaviour

    /// <summary>
    /// Defines a presence behaviour.
    /// </summary>
    [Type(TestCaseConstants.MSI)]
    public class MsiProductsBehaviour : BasePresenceBehaviour
    {
        /// <summary>
        /// Specifies if the related products needs to be checked.
        /// </summary>
        private bool checkRelatedProducts;

        /// <summary>
        /// Specifies if the related products needs to be checked.
        /// </summary>
        public bool CheckRelatedProducts
        {
            get
            {
                return this.checkRelatedProducts;
            }

            // Public setter, so related-product checking can be switched on after construction.
            set
            {
                this.checkRelatedProducts = value;
            }
        }
        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// 
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="checkExistence">True to enable presence validation,
        /// false to verify not present.</param>
        /// <param name="checkRelatedProducts">True to check the related products.</param>
        public MsiProductsBehaviour(string behaviourName,
            bool checkExistence = true,
            bool checkRelatedProducts = false)
            : base(behaviourName, checkExistence)
        {
            // checkExistence goes to the base. With both defaults the behaviour expects the
            // product to be present and leaves related products unchecked.
            this.checkRelatedProducts = checkRelatedProducts;
        }
    }
    #endregion
}
