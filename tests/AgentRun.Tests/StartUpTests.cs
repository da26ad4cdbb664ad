/*
 * Runs ProfilerDriver.exe with the agent's environment aimed at a Collector, then checks the
 * driver's output and the requests and files the collector recorded. RunDriver starts the driver
 * from a given folder and requires exit code 0. The first test runs it from the current folder,
 * where the agent connects once and is refused. The second runs it from a copy without any .config
 * file, where the agent never contacts the collector.
 */
using System.IO;
using Xunit;

namespace AgentRun.Tests
{
    /// <summary>
    /// The agent started inside a monitored program (the profiler driver), against the collector stand-in.
    /// </summary>
    public class StartUpTests
    {
        private static string RunDriver(string folder, Collector collector)
        {
            var driver = Run.Start(Path.Combine(folder, "ProfilerDriver.exe"), Run.AgentEnvironment(collector.Url), "2");
            // Reading the output to its end before WaitForExit keeps the driver from blocking on a
            // full redirected output pipe.
            string output = driver.StandardOutput.ReadToEnd();
            driver.WaitForExit();
            Assert.Equal(0, driver.ExitCode);
            return output;
        }

        [Fact]
        public void DriverStartsTheAgentWhichConnectsAndStaysStoppedOnTheLicenceRefusal()
        {
            using (var collector = new Collector())
            {
                string output = RunDriver(".", collector);

                Assert.Contains("application: ProfilerDriver; collector answer: 701 LicenseExpired; agent not enabled", output);
                var connect = Assert.Single(collector.Requests("connect"));
                Assert.Equal("ProfilerDriver", Run.Get<string>(connect, "body", "agent_info", "application.name"));
                Assert.Equal(".NET", Run.Get<string>(connect, "body", "environment", "version"));
                Assert.Single(Directory.GetFiles(collector.Folder));
            }
        }

        [Fact]
        public void WithoutAnApplicationNameTheAgentStopsBeforeConnecting()
        {
            // The driver's files without its app.config, which names the application.
            string folder = Run.TempFolder("unnamed");
            // Copies every file of the test's base directory except those ending in .config, so
            // the driver runs without its app.config.
            foreach (string file in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory))
                if (!file.EndsWith(".config"))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            using (var collector = new Collector())
            {
                string output = RunDriver(folder, collector);

                Assert.Contains("application: (none); collector answer: none; agent not enabled", output);
                Assert.Empty(Directory.GetFiles(collector.Folder));
            }
            // Runs only after the collector is disposed. A failed assertion above skips it, and
            // the temp folder stays.
            Directory.Delete(folder, true);
        }
    }
}
