/*
 * Boolean output registered as "Msi", so Status follows the result unless there is an error. It
 * adds a writable Version that neither constructor sets.
 */
using System;

using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestOutputModel
{
    [Type("Msi")]
    public class MsiInstallationTestOutput : BaseTestCaseOutput<bool>
    {
        public string Version
        {
            get;
            set;
        }

        public MsiInstallationTestOutput(bool result, IException exception = null, object data = null) : base(result, exception, data)
        {
        }

        public MsiInstallationTestOutput(string name, bool result, IException exception = null, object data = null) : base(name, result, exception, data)
        {
        }        
    }
}
