using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.Updater.Services;
using DotNetAgent.Util;
using Exporter;
using Xunit;

namespace AutoUpdate.Tests
{
    // The agent update as the exporter announces it: the package comes from the exporter stand-in's file port, and the
    // updater reports each step back on its status port.
    public sealed class ExporterUpdate : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));
        public readonly DataExporter Exporter;
        public readonly UpdaterHome Home = new UpdaterHome();
        public readonly byte[] Package = { 0xd0, 0xcf, 0x11, 0xe0, 1, 2, 3, 4, 5, 6, 7, 8 };

        public ExporterUpdate()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "files", "agents"));
            File.WriteAllBytes(Path.Combine(Folder, "files", "agents", "calterio-dotnetagent.msi"), Package);
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            File.WriteAllText(Path.Combine(Folder, "config", "calterio.conf"), "license.key=test-key\n");
            Exporter = new DataExporter(Path.Combine(Folder, "records"), Path.Combine(Folder, "files"), 701);
            Exporter.Start(0, 0, 0);
            Environment.SetEnvironmentVariable("APM_EXPORTER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("APM_EXPORTER_STATUS_PORT", Exporter.StatusPort.ToString());
            Environment.SetEnvironmentVariable("APM_EXPORTER_FILE_PORT", Exporter.FilePort.ToString());
            // The scheduled-task script the updater starts is Windows' schtasks wrapper; here a script in its place
            // records the command line.
            string bin = Path.Combine(Folder, "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "autoUpdaterTask.bat"), "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(Folder, "task.txt") + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "autoUpdaterTask.bat")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public string Checksum
        {
            get
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Package)).Replace("-", "");
            }
        }

        public ConfigurationManager Config()
        {
            return new ConfigurationManager(Path.Combine(Folder, "config"));
        }

        // The next status report of the updater (the status-code it sent and its message).
        public string[] NextStatus(int after)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (Exporter.StatusLines)
                    if (Exporter.StatusLines.Count > after)
                    {
                        var line = (Hashtable)JSONAdaptor.JSONFormatter.Instance.ToObject(Exporter.StatusLines[after]);
                        var data = (Hashtable)((Hashtable)line["agent_update_info"])["data"];
                        return new[] { (string)data["status-code"], (string)data["status-message"] };
                    }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no status from the updater");
        }

        public void Dispose()
        {
            Home.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    // Windows checks the installer's Authenticode signature with WinVerifyTrust (wintrust.dll); Mono has no such check, so
    // here it stands as passed and the run goes on to the install.
    public class SignedIISUpdaterService : IISUpdaterService
    {
        protected override bool VerifyAuthenticodeSignature()
        {
            return true;
        }
    }

    // The agent update service with what it logs kept for the test.
    public class LoggedUpdateService : UpdateService
    {
        public readonly System.Collections.Generic.List<string> Logged = new System.Collections.Generic.List<string>();

        protected override void LogEvent(string message, LoggerEntryType type = LoggerEntryType.Information)
        {
            lock (Logged)
                Logged.Add(type + ": " + message);
            base.LogEvent(message, type);
        }
    }

    public class UpdateServiceTests : IClassFixture<ExporterUpdate>
    {
        private readonly ExporterUpdate update;

        public UpdateServiceTests(ExporterUpdate update)
        {
            this.update = update;
            update.Home.Reset();
        }

        private Hashtable Announcement(string version, string checksum, DayOfWeek day)
        {
            return new Hashtable
            {
                { "agent_update_available", version }, { "agent.download.path", "agents/calterio-dotnetagent.msi" },
                { "agent.checksum", checksum }, { "scheduleddayofweek", day.ToString() }, { "scheduledtime", "23:00" }
            };
        }

        private Hashtable IISAnnouncement(string checksum)
        {
            return new Hashtable { { "iis.download.path", "agents/calterio-dotnetagent.msi" }, { "iis.checksum", checksum } };
        }

        // What the helper service does with an announcement (AgentUpdateManager.ScheduleUpdate, then
        // UpdaterServiceManager.ScheduleUpdate) for one update service initialized before it came.
        private int Schedule(UpdateService service, Hashtable data)
        {
            ConfigurationManager config = update.Config();
            service.InitializeService(config);
            config.UpdateConfiguration(data);
            Assert.True(service.CanScheduleUpdate(data, config.GetCurrentConfig<IUpdaterConfig>()));
            int before;
            lock (update.Exporter.StatusLines)
                before = update.Exporter.StatusLines.Count;
            service.SetUpdateParameters(data);
            service.ScheduleUpdate(config);
            return before;
        }

        // The agent MSI's view (003 AgentUpdaterView) takes the agent install folder from the machine-level variable
        // APM_INSIGHT_NET_INS_PATH<x64|x86>, which Mono reads as null: its constructor throws before the download, the
        // update service logs the failure and reports nothing. On Windows the download, checksum and schedule follow.
        [Fact]
        public void AgentUpdateStopsAtTheMachineInstallFolderOnMono()
        {
            var service = new LoggedUpdateService();
            int before = Schedule(service, Announcement("7.4.0", update.Checksum, DateTime.Now.AddDays(1).DayOfWeek));

            lock (update.Exporter.StatusLines)
                Assert.Equal(before, update.Exporter.StatusLines.Count);
            Assert.Contains("Information: .NET Agent download URL is http://127.0.0.1:" + update.Exporter.FilePort + "/agents/calterio-dotnetagent.msi.", service.Logged);
            Assert.Contains(service.Logged, line => line.StartsWith("Error: Update failed : System.ArgumentNullException") && line.Contains("path1"));
            Assert.False(File.Exists(UpdaterHome.Installer));
            Assert.Equal("7.4.0", new UpdateInfo(AgentUtility.GetUpdateInfoPath()).UpdateVersion);
        }

        // An agent MSI already downloaded for a pending version is scheduled when the announced schedule comes: the task
        // command line goes to autoUpdaterTask.bat (here the recording script).
        [Fact]
        public void DownloadedAgentUpdateIsScheduledWithTheTaskCommandLine()
        {
            var info = new UpdateInfo(AgentUtility.GetUpdateInfoPath());
            info.SetVersion("7.4.0");
            info.Save();
            File.WriteAllBytes(UpdaterHome.Installer, update.Package);
            DateTime tomorrow = DateTime.Now.AddDays(1);
            int before = Schedule(new UpdateService(), Announcement("7.4.0", update.Checksum, tomorrow.DayOfWeek));

            Assert.Equal(new[] { "UPDATE_SCHEDULED", tomorrow.ToString("yyyy/MM/dd") + " 23:00" }, update.NextStatus(before));
            Assert.Equal(string.Format("23:00 {0} {1} /Log apmUpdate.log editconfig=false /quiet CalteRioDotNetAgentUpdater{2}",
                tomorrow.ToString("MM/dd/yyyy"), UpdaterHome.Installer, AgentUtility.ProcessType),
                File.ReadAllText(Path.Combine(update.Folder, "task.txt")).Trim());
            Assert.True(File.Exists(UpdaterHome.Installer));
            Assert.Equal(UpdateService.UPDATE_SCHEDULED, new UpdateInfo(AgentUtility.GetUpdateInfoPath()).UpdateStatus);
        }

        // The IIS agent's view (MsiAutoUpdateView) needs no machine-level variable: its announcement is downloaded from the
        // exporter's file port, checksum-checked and installed.
        [Fact]
        public void IISAgentIsDownloadedCheckedAndInstalledWithMsiexec()
        {
            int before = Schedule(new SignedIISUpdaterService(), IISAnnouncement(update.Checksum.ToLower()));

            Assert.Equal(new[] { "IIS_AGENT_DOWNLOAD_SUCCESS", "" }, update.NextStatus(before));
            // The install runs msiexec, which Linux does not have.
            Assert.Equal(new[] { "IIS_AGENT_UPDATE_FAILED", "msiexec.exe " + UpdaterHome.IISInstaller + " exited with 1" }, update.NextStatus(before + 1));
            Assert.Equal(update.Package, File.ReadAllBytes(UpdaterHome.IISInstaller));
        }

        [Fact]
        public void PackageWithAnotherChecksumIsRefused()
        {
            int before = Schedule(new SignedIISUpdaterService(), IISAnnouncement(new string('0', 64)));

            Assert.Equal(new[] { "IIS_AGENT_UPDATE_FAILED", "Agent checksum verification failed." }, update.NextStatus(before));
            Assert.False(File.Exists(UpdaterHome.IISInstaller));
        }

        [Fact]
        public void UnsignedPackageIsRefusedOnMono()
        {
            int before = Schedule(new IISUpdaterService(), IISAnnouncement(update.Checksum));

            string[] status = update.NextStatus(before);
            Assert.Equal("IIS_AGENT_UPDATE_FAILED", status[0]);
            Assert.StartsWith("Agent Authenticode signature verification failed.", status[1]);
            Assert.False(File.Exists(UpdaterHome.IISInstaller));
        }
        // Two passes of the helper's update check (AgentUpdateManager.ScheduleUpdate) with an IIS update that fails: the
        // status sync after each pass reads the IIS updater's own status file, so the failure is not reported again.
        [Fact]
        public void FailedIISUpdateIsReportedOncePerFailure()
        {
            var manager = new UpdaterServiceManager();
            ConfigurationManager config = update.Config();
            manager.InitializeService(config);
            Hashtable data = IISAnnouncement(update.Checksum);
            config.UpdateConfiguration(data);
            int before;
            lock (update.Exporter.StatusLines)
                before = update.Exporter.StatusLines.Count;
            for (int pass = 0; pass < 2; pass++)
            {
                manager.ScheduleUpdate(data, config.GetCurrentConfig<IUpdaterConfig>(), config);
                Assert.Equal("IIS_AGENT_UPDATE_FAILED", update.NextStatus(before + pass)[0]);
                manager.UpdateStatus(new UpdateInfo(AgentUtility.GetUpdateInfoPath()));
            }
            Thread.Sleep(1000);
            lock (update.Exporter.StatusLines)
                Assert.Equal(before + 2, update.Exporter.StatusLines.Count);
        }

        [Fact]
        public void InstallerIsKeptOnlyForAPendingVersion()
        {
            // "7.3" is the installed version: an installer left behind with it is stale and removed.
            File.WriteAllBytes(UpdaterHome.Installer, update.Package);
            new UpdateService().InitializeService(update.Config());
            Assert.False(File.Exists(UpdaterHome.Installer));

            // With a newer version pending, the installer is the scheduled update.
            var info = new UpdateInfo(AgentUtility.GetUpdateInfoPath());
            info.SetVersion("7.4.0");
            info.Save();
            File.WriteAllBytes(UpdaterHome.Installer, update.Package);
            var service = new UpdateService();
            service.InitializeService(update.Config());
            Assert.True(service.IsUpdateScheduled());
        }
    }
}
