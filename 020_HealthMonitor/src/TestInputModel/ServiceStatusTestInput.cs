/*
 * Matcher input registered as "Service", with a string key and an expected string value; it adds
 * nothing to the base.
 */
using System;

using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestInputModel
{
    [Type("Service")]
    public class ServiceStatusTestInput : BaseMatcherInput<string, string>
    {
        public ServiceStatusTestInput(string key, string value) : base(key, value)
        {
        }

        public ServiceStatusTestInput(string name, string key, string value) : base(name, key, value)
        {
        }
    }
}
