/*
 * Checks one machine-level environment variable against an expected value, or fans out into child
 * test cases for named process targets. Run uses the first match behaviour and first targets
 * behaviour set on the case. With "Process" targets it builds one child
 * EnvironmentSettingsTestCase per process name found, with one input per running process id and
 * the same match behaviour, then executes every child. Without targets it compares the variable
 * itself and reports the expected pair and, on a mismatch, the actual value.
 */
using HealthMonitor.Exceptions;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace HealthMonitor.TestCaseModel
{
    [Type("Environment")]
    public class EnvironmentSettingsTestCase : BaseTestCase<EnvironmentSettingsTestInput, EnvironmentSettingsTestOutput>
    {
        #region Constructors
        public EnvironmentSettingsTestCase(string name = null)
            : base(name)
        { }

        #endregion
        #region BaseTestCase members
        public override EnvironmentSettingsTestOutput Run(EnvironmentSettingsTestInput input)
        {
            bool isMatch = false;
            EnvironmentSettingsTestOutput testOutput = null;
            IException exp = null;
            object infos = null;

            try
            {
                bool matchValue = true;
                bool checkExistence = true;
                string key = input.Key;
                string value = Convert.ToString(input.Value);

                var behaviour = this.GetTestBehaviour<IMatchBehaviour>();

                var processBehaviour = this.GetTestBehaviour<ITargetsBehaviour>();

                // Targets take precedence: this run then does no variable check of its own, so its
                // output keeps isMatch false and null infos, and the results sit in the child test
                // cases.
                if (processBehaviour != null && processBehaviour.Targets != null)
                {
                    #region Processes
                    foreach (var item in processBehaviour.Targets)
                    {
                        var targetType = processBehaviour.TargetType;

                        // Targets of any other type are passed over without effect.
                        if (targetType.Equals("Process"))
                        {
                            var processes = Process.GetProcessesByName(item);
                            //Checks if there are any processes with the given name
                            if (processes != null && processes.Length != 0)
                            {
                                //there may be many inputs so create a new child testcase for each Process Id of the same name
                                var newInputs = new EnvironmentSettingsTestInput[processes.Length];
                                for (int i = 0; i < processes.Length; i++)
                                {
                                    var process = processes[i];
                                    var inputName = string.Format("{0} - {1}", item, process.Id);
                                    // Each input is named "<process> - <id>" and copies the
                                    // parent's key and value, e.g. two "svc" processes with ids 10
                                    // and 12 give "svc - 10" and "svc - 12".
                                    newInputs[i] = new EnvironmentSettingsTestInput(inputName, input.Key, input.Value);
                                }

                                var tcName = string.Format("{0} ({1})", input.Name, item);

                                var testCase = new EnvironmentSettingsTestCase(tcName);
                                //set teh input and test behaviour based on the parent test case
                                testCase.SetTestInputs(newInputs);
                                // Only the match behaviour is handed on, so the child has no
                                // targets behaviour and its own Run takes the variable-check
                                // branch.
                                testCase.SetTestBehaviour(behaviour);

                                if (childTestCases == null)
                                    childTestCases = new List<ITestCase>();

                                childTestCases.Add(testCase);
                            }
                        }
                    }
                    #endregion
                }
                else
                {
                    // Only the machine-scope value is read; a missing variable yields null.
                    String target = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);

                    if (behaviour != null)
                    {
                        matchValue = behaviour.MatchValue;
                        checkExistence = behaviour.CheckExistence;
                    }

                    // With defaults (check existence, match value) a missing variable fails and a
                    // present one passes only when its text equals the expected value; e.g.
                    // expected "1", actual "1" with MatchValue false gives isMatch false.
                    if (target == null)
                    {
                        isMatch = !checkExistence;
                    }
                    else if (!checkExistence)
                    {
                        isMatch = false;
                    }
                    else
                    {
                        isMatch = string.Equals(value, target);
                        isMatch = matchValue ? isMatch : !isMatch;
                    }

                    // Gives e.g. "KEY=1;", or "KEY=(not found);" when existence is not checked; a
                    // failure appends the actual value.
                    infos = string.Format("{0}={1};", key, checkExistence ? value : "(not found)");
                    //for failure append the actual value
                    if (!isMatch)
                    {
                        infos = string.Format("{0}; Actual Value: [{1}]", infos, target != null ? target : "(not found)");
                    }
                }
                


                //Runs the child test cases
                if (childTestCases.Count > 0)
                {
                    // Each child runs through Execute, so its status and outputs stay on the child
                    // rather than being returned here.
                    childTestCases.ForEach(p => 
                    { 
                        p.Execute();
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above becomes a failed result carrying the exception
                // instead of escaping Run.
                isMatch = false;
                exp = new ExceptionModel(ex);
            }

            testOutput = new EnvironmentSettingsTestOutput(input.Name, isMatch, exp, infos);

            return testOutput;
        }
        #endregion
    }
}
