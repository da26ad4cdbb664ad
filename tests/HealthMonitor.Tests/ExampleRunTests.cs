/*
 * Runs the HealthMonitorRun example once per test class and checks the XML report it prints.
 * ExampleRun starts HealthMonitorRun.exe under mono, reads all of its standard output and parses
 * it as the results document; xUnit shares that one instance between the tests of ExampleRunTests.
 * Each test looks up a TestCase element by its Name attribute and checks its Pass, Fail or NA
 * counters and its TestCaseOutput. One test builds an EnvironmentSettingsTestCase directly instead
 * of reading the report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestCaseModel;
using HealthMonitor.TestInputModel;
using Xunit;

namespace HealthMonitor.Tests
{
    /// <summary>Runs the HealthMonitorRun example on its sample XML once, as its own process.</summary>
    public class ExampleRun
    {
        public XElement Results { get; }
        public int ProcessId { get; }

        public ExampleRun()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HealthMonitorRun.exe");
            // UseShellExecute must be false for standard output to be redirected; the quotes keep
            // an exe path with spaces as one argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // The id is kept because the process case names its child output after the process
                // and this id.
                ProcessId = process.Id;
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Results = XElement.Parse(output);
            }
        }

        /// <summary>
        /// Single throws when no case, or more than one case, has the name.
        /// </summary>
        public XElement Case(string name) => Results.Elements("TestCase").Single(p => (string)p.Attribute("Name") == name);
    }

    public class ExampleRunTests : IClassFixture<ExampleRun>
    {
        private readonly ExampleRun run;

        public ExampleRunTests(ExampleRun run)
        {
            this.run = run;
        }

        [Fact]
        public void PingToLoopbackPasses()
        {
            var ping = run.Case("Ping loopback");
            Assert.Equal("1", (string)ping.Attribute("Pass"));
            Assert.Equal("True", (string)ping.Element("TestCaseOutput").Attribute("Status"));
        }

        [Fact]
        public void MachineEnvironmentCaseFailsWithTheActualValue()
        {
            // Machine-level variables read as null on Mono, so the expected PATH is reported missing.
            var env = run.Case("Machine PATH set");
            Assert.Equal("1", (string)env.Attribute("Fail"));
            Assert.Contains("Actual Value: [(not found)]", (string)env.Element("TestCaseOutput").Element("Data"));
        }

        [Fact]
        public void EnvironmentCasePassesWhenAnAbsentVariableIsExpected()
        {
            // CheckExistence false expects the variable to be absent, so a missing variable
            // passes.
            var behaviour = new StringMatchBehaviour("absent") { CheckExistence = false };
            var testCase = new EnvironmentSettingsTestCase("absent");
            testCase.SetTestBehaviour(behaviour);
            testCase.SetTestInputs(new EnvironmentSettingsTestInput("unset", "HEALTHMONITOR_TESTS_UNSET", null));

            testCase.Execute();

            Assert.True(testCase.Outputs[0].Status);
            // The output data lists the variable as name=(not found); for the missing value.
            Assert.Equal("HEALTHMONITOR_TESTS_UNSET=(not found);", testCase.Outputs[0].GetData());
        }

        [Fact]
        public void ProcessCaseRunsAChildCasePerProcess()
        {
            var children = run.Case("Example process PATH").Element("ChildTestCases").Elements("TestCase").ToList();
            Assert.Single(children);
            Assert.Equal("PATH (HealthMonitorRun)", (string)children[0].Attribute("Name"));
            // The one child case is for HealthMonitorRun itself, so its output is named
            // HealthMonitorRun - followed by the child's process id.
            Assert.Equal("HealthMonitorRun - " + run.ProcessId, (string)children[0].Element("TestCaseOutput").Attribute("Name"));
        }

        [Fact]
        public void ServiceCaseReportsTheServiceControllerError()
        {
            var service = run.Case("Service running");
            Assert.Equal("1", (string)service.Attribute("NA"));
            // This is the default message of NotImplementedException, which marks the service case
            // NA instead of failed.
            Assert.Equal("The method or operation is not implemented.", (string)service.Element("TestCaseOutput").Element("Error"));
            Assert.Equal("1", (string)run.Results.Attribute("FailedExecution"));
            Assert.Equal("3", (string)run.Results.Attribute("Executed"));
        }
    }
}
