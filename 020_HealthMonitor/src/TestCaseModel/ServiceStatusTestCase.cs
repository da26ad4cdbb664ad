/*
 * Checks a Windows service's current status against an expected value. Run reads CheckExistence
 * and MatchValue from an optional IMatchBehaviour, builds a readable result string from input.Key
 * and input.Value, queries ServiceController, then compares the status name to input.Value
 * ignoring case, inverting the verdict when MatchValue is false.
 */
using System;
using System.ServiceProcess;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;

namespace HealthMonitor.TestCaseModel
{
    [Type("Service")]
    public class ServiceStatusTestCase : BaseTestCase<ServiceStatusTestInput, ServiceStatusTestOutput>
    {
        public ServiceStatusTestCase(string name = null) : base(name) { }

        public override ServiceStatusTestOutput Run(ServiceStatusTestInput input)
        {
            bool status = false;
            // Defaults when no match behaviour is set: absent true, match true.
            bool absent = true;
            bool match = true;
            IException ex = null;
            var testOutput = default(ServiceStatusTestOutput);
            var _result = default(ServiceControllerStatus);
            object result = null;

            var matchBehaviour = GetTestBehaviour<IMatchBehaviour>();
            if (matchBehaviour != null)
            {
                absent = matchBehaviour.CheckExistence;
                match = matchBehaviour.MatchValue;
            }

            try
            {
                result = string.Format("{0}", input.Key);

                if (absent)
                {
                    result = string.Format("{0} ({1})", result, "not found");
                }
                else
                {
                    // For example, Key "Spooler", Value "Running" and match true give
                    // "Spooler=Running".
                    result = string.Format("{0}{2}{1}", result, input.Value, match ? "=" : "!=");
                }

                var service = new ServiceController(input.Key);
                _result = service.Status;
                // The status enum name is compared as text, so Value must be a member name such as
                // Running.
                status = string.Equals(_result.ToString(), input.Value, StringComparison.OrdinalIgnoreCase);
                status = match ? status : !status;
                if (!status)
                {
                    result = string.Format("{0}; Current status {1}", result, _result);
                }
                else
                {
                    result = string.Format("{0} is {1}", input.Key, _result);
                }
            }
            catch (Exception e)
            {
                ex = new Exceptions.ExceptionModel(e);
                // Any exception, such as the one Status raises for an unknown service, sets status
                // to the negation of absent, while _result keeps its default value.
                status = !absent; // status not found check.
            }
            // setting the output now
            testOutput = new ServiceStatusTestOutput(input.Name, status, _result, ex, result);
            return testOutput;
        }

    }
}
