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
            // Install folder of the agent (the updater backs up its files from there).
            Environment.SetEnvironmentVariable("APM_INSIGHT_NET_INS_PATH" + AgentUtility.ProcessType, Folder);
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
    // here it stands as passed and the run goes on to scheduling the install.
    public class SignedUpdateService : UpdateService
    {
        protected override bool VerifyAuthenticodeSignature()
        {
            return true;
        }
    }

    public class SignedIISUpdaterService : IISUpdaterService
    {
        protected override bool VerifyAuthenticodeSignature()
        {
            return true;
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

        // What UpdaterServiceManager.ScheduleUpdate does for the agent's update service, after the announcement went into the
        // configuration (as the helper service does).
        private int Schedule(UpdateService service, Hashtable data)
        {
            ConfigurationManager config = update.Config();
            config.UpdateConfiguration(data);
            service.InitializeService(config);
            Assert.True(service.CanScheduleUpdate(data, config.GetCurrentConfig<IUpdaterConfig>()));
            int before;
            lock (update.Exporter.StatusLines)
                before = update.Exporter.StatusLines.Count;
            service.SetUpdateParameters(data);
            service.ScheduleUpdate(config);
            return before;
        }

        [Fact]
        public void AnnouncedUpdateIsDownloadedCheckedAndScheduled()
        {
            DateTime tomorrow = DateTime.Now.AddDays(1);
            int before = Schedule(new SignedUpdateService(), Announcement("7.4.0", update.Checksum.ToLower(), tomorrow.DayOfWeek));

            Assert.Equal(new[] { "DOWNLOAD_SUCCESS", "" }, update.NextStatus(before));
            string[] scheduled = update.NextStatus(before + 1);
            Assert.Equal("UPDATE_SCHEDULED", scheduled[0]);
            Assert.Equal(tomorrow.ToString("yyyy/MM/dd") + " 23:00", scheduled[1]);
            Assert.Equal(update.Package, File.ReadAllBytes(UpdaterHome.Installer));
            Assert.Equal(string.Format("23:00 {0} {1} /Log apmUpdate.log editconfig=false /quiet CalteRioDotNetAgentUpdater{2}",
                tomorrow.ToString("MM/dd/yyyy"), UpdaterHome.Installer, AgentUtility.ProcessType),
                File.ReadAllText(Path.Combine(update.Folder, "task.txt")).Trim());
            var info = new UpdateInfo(AgentUtility.GetUpdateInfoPath());
            Assert.Equal("7.4.0", info.UpdateVersion);
            Assert.Equal(UpdateService.UPDATE_SCHEDULED, info.UpdateStatus);
        }

        [Fact]
        public void PackageWithAnotherChecksumIsRefused()
        {
            int before = Schedule(new SignedUpdateService(), Announcement("7.4.0", new string('0', 64), DayOfWeek.Sunday));

            Assert.Equal(new[] { "ERROR_OCCURRED", "Agent checksum verification failed." }, update.NextStatus(before));
            Assert.False(File.Exists(UpdaterHome.Installer));
        }

        [Fact]
        public void UnsignedPackageIsRefusedOnMono()
        {
            int before = Schedule(new UpdateService(), Announcement("7.4.0", update.Checksum, DayOfWeek.Sunday));

            string[] status = update.NextStatus(before);
            Assert.Equal("ERROR_OCCURRED", status[0]);
            Assert.StartsWith("Agent Authenticode signature verification failed.", status[1]);
            Assert.False(File.Exists(UpdaterHome.Installer));
        }

        [Fact]
        public void IISAgentIsDownloadedCheckedAndInstalledWithMsiexec()
        {
            string installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvsavoWindowsAgent.msi");
            var data = new Hashtable { { "iis.download.path", "agents/calterio-dotnetagent.msi" }, { "iis.checksum", update.Checksum } };
            try
            {
                int before = Schedule(new SignedIISUpdaterService(), data);

                Assert.Equal(new[] { "IIS_AGENT_DOWNLOAD_SUCCESS", "" }, update.NextStatus(before));
                // The install runs msiexec, which Linux does not have.
                Assert.Equal(new[] { "IIS_AGENT_UPDATE_FAILED", "msiexec.exe " + installer + " exited with 1" }, update.NextStatus(before + 1));
                Assert.Equal(update.Package, File.ReadAllBytes(installer));
            }
            finally
            {
                File.Delete(installer);
            }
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
