/*
 * Checks that the agent log manager deletes logs older than its retention and keeps younger ones.
 * It also checks that a second pass by the same manager leaves new old logs alone, and that a
 * manager with zero retention deletes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DotNetAgent.Config;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.Util;
using Xunit;

namespace HelperService.Tests
{
    // The log cleaner works on the log folders of both agent homes (calterio.log.dir of each home's calterio.conf, else its
    // AgentLogs), and other tests rewrite those calterio.conf files at any time: this test's logs go into a folder of its
    // own in each folder the cleaner may take.
    public class LogCleanerTests : IDisposable
    {
        private readonly List<string> folders = new List<string>();

        public LogCleanerTests()
        {
            string name = "helpertest-" + Guid.NewGuid().ToString("N");
            foreach (string home in new[] { AgentUtility.GetDotNetAgentPath(), AgentUtility.GetDotNetCoreAgentPath() })
            {
                PropertyFileReader conf = PropertyFileReader.ReadFromFile(Path.Combine(home, "calterio.conf"));
                // A missing calterio.conf gives a null reader, and then only AgentLogs is used.
                string logDir = conf != null ? conf.GetStringProperty("calterio.log.dir", string.Empty) : string.Empty;
                foreach (string folder in new[] { logDir, Path.Combine(home, "AgentLogs") })
                    if (folder.Length > 0 && !folders.Contains(Path.Combine(folder, name)))
                        folders.Add(Path.Combine(folder, name));
            }
            folders.ForEach(folder => Directory.CreateDirectory(folder));
        }

        public void Dispose()
        {
            folders.ForEach(folder => Directory.Delete(folder, true));
        }

        private static AgentLogManager Manager(int retentionDays)
        {
            // Each manager gets a fresh configuration folder holding only its retention, so the
            // shared calterio.conf files do not change it.
            string configDir = Path.Combine(Path.GetTempPath(), "helpertest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, "calterio.conf"), "log.cleanup.retention=" + retentionDays + "\n");
            return new AgentLogManager(new ConfigurationManager(configDir));
        }

        // The log in every folder.
        private List<string> Log(string name, TimeSpan age)
        {
            var paths = folders.Select(folder => Path.Combine(folder, name)).ToList();
            foreach (string path in paths)
            {
                File.WriteAllText(path, name);
                // Backdates the file by age. For example, 7 days plus 1 minute lands just past a
                // 7-day retention.
                File.SetLastWriteTime(path, DateTime.Now - age);
            }
            return paths;
        }

        [Fact]
        public void LogsOlderThanTheRetentionAreDeleted()
        {
            List<string> old = Log("old.log", TimeSpan.FromDays(30));
            List<string> justOver = Log("over.log", TimeSpan.FromDays(7) + TimeSpan.FromMinutes(1));
            List<string> justUnder = Log("under.log", TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1));
            List<string> recent = Log("recent.log", TimeSpan.FromHours(1));

            Manager(7).CleanOldLogs(null);

            // At least one folder must have lost both logs; not every listed folder need be one
            // the cleaner takes.
            Assert.Contains(Enumerable.Range(0, folders.Count), i => !File.Exists(old[i]) && !File.Exists(justOver[i]));
            // Logs one minute under the retention, and recent ones, must survive in every folder.
            Assert.All(justUnder.Concat(recent), path => Assert.True(File.Exists(path)));
        }

        [Fact]
        public void CleaningRunsOnceADayAndNotAtZeroRetention()
        {
            AgentLogManager manager = Manager(7);
            manager.CleanOldLogs(null);
            List<string> later = Log("later.log", TimeSpan.FromDays(30));
            // The same manager's second call leaves the 30-day logs in place.
            manager.CleanOldLogs(null);
            Assert.All(later, path => Assert.True(File.Exists(path)));

            // A new manager with retention 0 also leaves them.
            Manager(0).CleanOldLogs(null);
            Assert.All(later, path => Assert.True(File.Exists(path)));
        }
    }
}
