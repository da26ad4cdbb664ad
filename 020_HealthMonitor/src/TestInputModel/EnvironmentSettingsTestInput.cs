/*
 * Holds an environment check's input: the variable name as a string key and the expected value as
 * an object, with an optional display name.
 */
using HealthMonitor.Interfaces;
using System;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestInputModel
{
    [Type("Environment")]
    public class EnvironmentSettingsTestInput : BaseMatcherInput<string, object>
    {
        public EnvironmentSettingsTestInput(string key, object value)
            : base(key, value)
        { }
        public EnvironmentSettingsTestInput(string name, string key, object value)
            : base(name, key, value)
        { }
    }
}
