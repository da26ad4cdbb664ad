using System;
using System.IO;
using DotNetAgent.Config;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.Util;
using Xunit;

namespace HelperService.Tests
{
    // The log cleaner works on the agent's log folder (calterio.log.dir of the agent's calterio.conf, else AgentLogs under
    // the agent home); its files here go into a folder of their own there.
    public class LogCleanerTests : IDisposable
    {
        private readonly string folder;

        public LogCleanerTests()
        {
            string home = AgentUtility.GetDotNetAgentPath();
            PropertyFileReader conf = PropertyFileReader.ReadFromFile(Path.Combine(home, "calterio.conf"));
            string logDir = conf != null ? conf.GetStringProperty("calterio.log.dir", string.Empty) : string.Empty;
            folder = Path.Combine(string.IsNullOrEmpty(logDir) ? Path.Combine(home, "AgentLogs") : logDir, "helpertest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static AgentLogManager Manager(int retentionDays)
        {
            string configDir = Path.Combine(Path.GetTempPath(), "helpertest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, "calterio.conf"), "log.cleanup.retention=" + retentionDays + "\n");
            return new AgentLogManager(new ConfigurationManager(configDir));
        }

        private string Log(string name, TimeSpan age)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, DateTime.Now - age);
            return path;
        }

        [Fact]
        public void LogsOlderThanTheRetentionAreDeleted()
        {
            string old = Log("old.log", TimeSpan.FromDays(30));
            string justOver = Log("over.log", TimeSpan.FromDays(7) + TimeSpan.FromMinutes(1));
            string justUnder = Log("under.log", TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1));
            string recent = Log("recent.log", TimeSpan.FromHours(1));

            Manager(7).CleanOldLogs(null);

            Assert.False(File.Exists(old));
            Assert.False(File.Exists(justOver));
            Assert.True(File.Exists(justUnder));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void CleaningRunsOnceADayAndNotAtZeroRetention()
        {
            AgentLogManager manager = Manager(7);
            manager.CleanOldLogs(null);
            string later = Log("later.log", TimeSpan.FromDays(30));
            manager.CleanOldLogs(null);
            Assert.True(File.Exists(later));

            Manager(0).CleanOldLogs(null);
            Assert.True(File.Exists(later));
        }
    }
}
