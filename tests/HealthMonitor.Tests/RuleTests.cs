/*
 * Unit tests for the HealthMonitor case classes and XmlParser. xUnit creates a new RuleTests for
 * each test, so each test gets its own temporary folder, created in the constructor and removed in
 * Dispose. Read wraps the given TestCase XML in a TestCases root with an empty TestCaseBehaviours
 * element, writes it to that folder and parses it with XmlParser.Read. Other tests build cases,
 * behaviours and inputs in code, call Test or Execute and read Status and Outputs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using HealthMonitor.Interfaces;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestCaseModel;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;
using HealthMonitor.Util;
using Xunit;

namespace HealthMonitor.Tests
{
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps tests that run at the same time from sharing files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "hm-rules-" + Guid.NewGuid().ToString("N"));

        public RuleTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private List<ITestCase> Read(string testCases)
        {
            var file = Path.Combine(dir, "cases.xml");
            File.WriteAllText(file, "<TestCases><TestCaseBehaviours/>" + testCases + "</TestCases>");
            return new XmlParser().Read(file);
        }

        [Fact]
        public void TestSetsStatusFromWhetherTheCheckRanWithoutError()
        {
            var env = new EnvironmentSettingsTestCase("env");
            // PATH is compared with an empty expected value, yet Status is true: it records that
            // the check ran without error, not whether the value matched.
            env.Test(new EnvironmentSettingsTestInput("path", "PATH", ""));
            Assert.True(env.Status);

            var service = new ServiceStatusTestCase("service");
            // A service that does not exist makes the check fail with an error, so TestError is
            // set and Status is false.
            var output = service.Test(new ServiceStatusTestInput("none", "no-such-service", "Running"));
            Assert.NotNull(output.TestError);
            Assert.False(service.Status);
        }

        [Fact]
        public void CaseForAnotherPlatformIsNotExecuted()
        {
            // The target is always the platform this process is not: with 8-byte pointers (64-bit)
            // it is x86, otherwise x64.
            var testCase = new EnvironmentSettingsTestCase("other platform") { TargetPlatform = IntPtr.Size == 8 ? "x86" : "x64" };
            testCase.SetTestInputs(new EnvironmentSettingsTestInput("path", "PATH", ""));
            testCase.Execute();

            // A case that is skipped leaves Status null, which Write reports as NotExecuted 1 and
            // Status NA.
            Assert.Null(testCase.Status);
            var results = XElement.Parse(new XmlParser().Write(new List<ITestCase> { testCase }));
            Assert.Equal("1", (string)results.Attribute("NotExecuted"));
            Assert.Equal("NA", (string)results.Element("TestCase").Attribute("Status"));
        }

        [Fact]
        public void TypeKeysChooseTheClassesAndInputsOfAnotherKindAreDropped()
        {
            // A Process case with one Ping input and one Environment input; only the Environment
            // input is kept.
            var cases = Read("<TestCase Type=\"Process\" Name=\"p\"><Behaviours/>"
                + "<TestCaseInput Type=\"Ping\" Name=\"ping\"><parameter value=\"127.0.0.1\"/></TestCaseInput>"
                + "<TestCaseInput Type=\"Environment\" Name=\"env\"><parameter value=\"PATH\"/><parameter value=\"x\"/></TestCaseInput></TestCase>");

            var testCase = Assert.IsType<ProcessEnvironmentTestCase>(Assert.Single(cases));
            Assert.IsType<EnvironmentSettingsTestInput>(Assert.Single(testCase.Inputs));
        }

        [Fact]
        public void EventsKeyCreatesTheNamedEventViewerCase()
        {
            var cases = Read("<TestCase Type=\"Events\" Name=\"events\"><Behaviours/>"
                + "<TestCaseInput Type=\"EventViewer\" Name=\"app\"><parameter value=\"Application\"/><parameter value=\"5\"/></TestCaseInput></TestCase>");

            var testCase = Assert.IsType<EventViewerTestCase>(Assert.Single(cases));
            Assert.Equal("events", testCase.Name);
            Assert.IsType<EventViewerTestInput>(Assert.Single(testCase.Inputs));
        }

        [Fact]
        public void EventCountFilterTakesTheNewestEntries()
        {
            // Mono keeps a local event log in files under the folder this variable names.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            try
            {
                // The source hm-tests writes into the log HmTests, the log the input reads; the
                // two entries are written oldest first.
                EventLog.CreateEventSource("hm-tests", "HmTests");
                EventLog.WriteEntry("hm-tests", "older");
                EventLog.WriteEntry("hm-tests", "newer");
                var testCase = new EventViewerTestCase("events");
                testCase.SetTestBehaviour(new EventViewerBehaviour("latest", "hm-tests"));
                // The count 1 asks for one entry, and the assertion below expects the newer
                // message.
                testCase.SetTestInputs(new EventViewerTestInput("one", "HmTests", 1));

                testCase.Execute();

                var output = Assert.IsType<EventViewerTestOutput>(testCase.Outputs[0]);
                Assert.Equal("newer", Assert.Single(output.Result).Message);
            }
            finally
            {
                // Resetting the variable in finally keeps other tests off this folder's event log.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void GacCaseFindsAnInstalledAssemblyByItsFullName()
        {
            var testCase = new GacInstallationTestCase("gac");
            // The full name of the assembly holding XmlDocument names an assembly this process has
            // already loaded.
            testCase.SetTestInputs(new GacInstallationTestInput("xml", typeof(System.Xml.XmlDocument).Assembly.FullName));
            testCase.Execute();

            Assert.True(testCase.Outputs[0].Status);
        }

        [Fact]
        public void UnknownCaseTypeKeyFailsTheRead()
        {
            // An unknown Type key makes Read return null instead of throwing.
            Assert.Null(Read("<TestCase Type=\"NoSuchKind\" Name=\"x\"><Behaviours/></TestCase>"));
        }
    }
}
