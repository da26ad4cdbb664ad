using System;
using HealthMonitor.Interfaces;
using System.ServiceProcess;
using HealthMonitor.TestAttributes;
using HealthMonitor.Constants;

namespace HealthMonitor.TestOutputModel
{

    #region Service Status Output

    /// <summary>
    /// Defines the output for Service Status Test Case.
    /// </summary>
    [Type(TestCaseConstants.SERVICE)]
    public class ServiceStatusTestOutput : BaseTestCaseOutput<bool>
    {
        /// <summary>
        /// The service controller status.
        /// </summary>
        private ServiceControllerStatus status;

        /// <summary>
        /// The service controller status.
        /// </summary>
        public ServiceControllerStatus Status
        {
            // This property has a different type and hides the inherited Status. Code that holds
            // the output as ITestCaseOutput, such as XmlParser, reads the inherited value, not
            // this service state.
            get
            {
                return this.status;
            }

            private set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="result">The result of the test.</param>
        /// <param name="status">The service controller status.</param>
        /// <param name="exception">The error, if any.</param>
        /// <param name="data">The test data.</param>
        public ServiceStatusTestOutput(
            bool result,
            ServiceControllerStatus status,
            IException exception = null,
            object data = null) : base(result, exception, null)
        {
            // The service state is stored separately and does not change the pass/fail result
            // passed to the base.
            this.status = status;
        }

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="name">The name of the output.</param>
        /// <param name="result">The result of the test.</param>
        /// <param name="status">The service controller status.</param>
        /// <param name="exception">The error, if any.</param>
        /// <param name="data">The test data.</param>
        public ServiceStatusTestOutput(string name,
            bool result,
            ServiceControllerStatus status,
            IException exception = null,
            object data = null) : base(name, result, exception, data)
        {
            this.status = status;
        }
    }

    #endregion
}
