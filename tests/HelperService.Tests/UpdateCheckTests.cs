using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using AutoUpdate.Tests;
using DotNetAgent.HelperService.Managers;
using JSONAdaptor;
using Xunit;

namespace HelperService.Tests
{
    [Collection("exporter")]
    public class UpdateCheckTests : IDisposable
    {
        private readonly ExporterRun run;
        private readonly UpdaterHome home = new UpdaterHome();
        private readonly string announcement;

        public UpdateCheckTests(ExporterRun run)
        {
            this.run = run;
            announcement = Path.Combine(run.Folder, "files", "agent_update.json");
        }

        public void Dispose()
        {
            File.Delete(announcement);
            home.Dispose();
        }

        private static string StatusCode(string line)
        {
            var info = ((Hashtable)JSONFormatter.Instance.ToObject(line))["agent_update_info"] as Hashtable;
            return info == null ? null : (string)((Hashtable)info["data"])["status-code"];
        }

        [Fact]
        public void EveryPassAsksTheExporterAndAnAnnouncedUpdateIsDownloadedAndChecked()
        {
            var manager = new AgentUpdateManager(run.Config());
            int before = run.Received().Count;

            manager.CheckUpdate(null);
            Assert.Equal(new[] { "AGENT_REQUEST" }, run.Received().Skip(before).Select(StatusCode));
            Assert.False(File.Exists(UpdaterHome.Installer));

            byte[] package = { 0xd0, 0xcf, 0x11, 0xe0, 9, 8, 7 };
            Directory.CreateDirectory(Path.Combine(run.Folder, "files", "agents"));
            File.WriteAllBytes(Path.Combine(run.Folder, "files", "agents", "calterio-dotnetagent.msi"), package);
            string checksum;
            using (var sha = SHA256.Create())
                checksum = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLower();
            // The IIS agent's announcement: the agent MSI's own view stops on Mono before its download (it reads the
            // machine-level install folder, see AutoUpdate.Tests), the IIS agent's does not.
            File.WriteAllText(announcement, "{\"iis.download.path\":\"agents/calterio-dotnetagent.msi\",\"iis.checksum\":\"" + checksum + "\"}");
            before = run.Received().Count;

            manager.CheckUpdate(null);
            Assert.Equal("AGENT_REQUEST", StatusCode(run.Received()[before]));

            // The package comes from the exporter's file port and passes the checksum; the Authenticode check that follows
            // needs Windows (wintrust.dll), so on Mono the update stops there and says so to the exporter.
            string refusal = null;
            for (int i = 0; i < 300 && refusal == null; i++, Thread.Sleep(100))
                refusal = run.Received().Skip(before).FirstOrDefault(line => line.Contains("Authenticode") || line.Contains("checksum verification"));
            Assert.NotNull(refusal);
            Assert.Equal("IIS_AGENT_UPDATE_FAILED", StatusCode(refusal));
            Assert.Contains("Agent Authenticode signature verification failed.", refusal);
            Assert.False(File.Exists(UpdaterHome.IISInstaller));
        }
    }
}
