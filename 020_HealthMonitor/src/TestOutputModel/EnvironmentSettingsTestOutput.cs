/*
 * Boolean output registered as "Environment". Since the result is a bool, Status equals it unless
 * an exception is passed, which makes Status null.
 */
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using System;

namespace HealthMonitor.TestOutputModel
{
    [Type("Environment")]
    public class EnvironmentSettingsTestOutput : BaseTestCaseOutput<bool>
    {
        public EnvironmentSettingsTestOutput(bool result, IException exception = null, object data = null) : base(result, exception, data)
        {
        }

        public EnvironmentSettingsTestOutput(string name, bool result, IException exception = null, object data = null) : base(name, result, exception, data)
        {
        }
    }
}
