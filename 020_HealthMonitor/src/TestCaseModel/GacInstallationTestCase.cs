using System;
using System.Linq;
using HealthMonitor.Interfaces;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;
using System.IO;
using HealthMonitor.Constants;
using HealthMonitor.Exceptions;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestCaseModel
{

    #region Gac Test case

    /// <summary>
    /// Define a test case that can check gac for a assembly 
    /// installation.
    /// </summary>
    [Type (TestCaseConstants.GACASSEMBLY)]
    public class GacInstallationTestCase : BaseTestCase<GacInstallationTestInput, GacInstallationTestOutput>
    {
        public GacInstallationTestCase(string name = null)
            : base(name)
        {
        }

        #region BaseTestCase implementation
        /// <summary>
        /// Checks for the installation of the supplied gac assembly
        /// by checking the existence of the assembly path.
        /// </summary>
        /// 
        /// <param name="input">The test input.</param>
        /// <returns>The test output.</returns>
        public override GacInstallationTestOutput Run(GacInstallationTestInput input)
        {
            GacInstallationTestOutput testOutput = null;

            string fullName = string.Empty;
            bool proceed = true;
            bool result = false;
            IException exception = null;

            try
            {
                // Read full assembly name from the input.
                fullName = input.Key;

                // An empty path means not found in the global assembly cache. File.Exists returns
                // false for an empty string, so that case counts as absent.
                string assemblyPath = GetGacAssemblyPath(fullName);

                // See if presence needs to be checked.
                var behaviour = this.GetTestBehaviour<BasePresenceBehaviour>();

                // Without a presence behaviour, the test expects the assembly to be installed.
                proceed = behaviour != null ? behaviour.CheckExistence : true;

                // If the file exists.
                if (File.Exists(assemblyPath))
                {
                    // The result is true when actual presence matches the expectation. That means
                    // present and expected, or absent with CheckExistence false.
                    result = proceed ? true : false;
                }

                // If file does not exist.
                else
                {
                    // Exist value is false so not present
                    result = proceed ? false : true;
                }
            }
            catch (Exception e)
            {
                // Any other failure counts as a fail, even when absence was expected.
                result = false;
                exception = new Exceptions.ExceptionModel(e);
            }

            testOutput = new GacInstallationTestOutput(
                input.Name,
                fullName,
                result,
                exception,
                input.Key);
            return testOutput;
        }

        /// <summary>
        /// Resolves the location of a global assembly cache assembly from its full name.
        /// </summary>
        /// <param name="fullName">The full assembly name.</param>
        /// <returns>The assembly path, or an empty string when it is not in the cache.</returns>
        private static string GetGacAssemblyPath(string fullName)
        {
            try
            {
                // Only IOException and its subclasses, such as FileNotFoundException, are treated
                // as not installed. Other exceptions, such as BadImageFormatException, reach the
                // catch in Run and fail the test.
                var assembly = System.Reflection.Assembly.ReflectionOnlyLoad(fullName);
                // An assembly resolved from outside the cache, such as the application folder,
                // also yields an empty path and so counts as not installed.
                return assembly.GlobalAssemblyCache ? assembly.Location : string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
        #endregion
    }

    #endregion
}
