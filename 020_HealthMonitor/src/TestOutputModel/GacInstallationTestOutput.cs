/*
 * Holds the outcome of a GAC presence check. The base class keeps the boolean result, error and
 * data, and this class also parses the full assembly name. GacInstallationTestCase.Run uses the
 * named constructor and passes the input key as both the assembly name and the data.
 */
using System;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using System.Reflection;
using HealthMonitor.Constants;

namespace HealthMonitor.TestOutputModel
{

    #region Gac Test output

    /// <summary>
    /// Defines an output for GAC Installation test case.
    /// </summary>
    [Type(TestCaseConstants.GACASSEMBLY)]
    public class GacInstallationTestOutput : BaseTestCaseOutput<bool>
    {
        /// <summary>
        /// The assembly name.
        /// </summary>
        private AssemblyName assemblyName;

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        public GacInstallationTestOutput(
            string fullAssemblyName,
            bool result,
            IException exception = null,
            object data = null)
            : base(result, exception, data)
        {
            // The AssemblyName constructor throws on a null or malformed name.
            this.assemblyName = new AssemblyName(fullAssemblyName);
        }
        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        public GacInstallationTestOutput(string name,
            string fullAssemblyName,
            bool result,
            IException exception = null,
            object data = null) : base(name, result, exception, data)
        {
            // Run reaches this overload with input.Key, the same string it passes as data.
            this.assemblyName = new AssemblyName(fullAssemblyName);
        }
    }

    #endregion
}
