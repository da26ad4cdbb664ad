using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.Util;
using Xunit;

namespace HelperService.Tests
{
    // Applications are the folders of the agent home that hold connect_info.json and calterio.conf; the standalone ones are
    // listed in the agent home's standalone_appfilter.xml. (An IIS application counts as down under Mono: whether IIS itself, W3SVC, runs is asked
    // of the service manager, which Mono does not implement.)
    [Collection("exporter")]
    public class AppHealthTests : IDisposable
    {
        private readonly ExporterRun run;
        private readonly string id = Guid.NewGuid().ToString("N");
        private readonly string home = AgentUtility.GetDotNetAgentPath();
        private readonly string filter = Path.Combine(AgentUtility.GetDotNetAgentPath(), "standalone_appfilter.xml");
        private readonly bool filterExisted;
        private Process sleeper;

        public AppHealthTests(ExporterRun run)
        {
            this.run = run;
            filterExisted = File.Exists(filter);
        }

        public void Dispose()
        {
            if (sleeper != null) { sleeper.Kill(); sleeper.WaitForExit(); }
            // Other tests change the filter file too: only this test's entries are taken out again.
            if (File.Exists(filter))
            {
                XElement root = XElement.Load(filter);
                root.Descendants("application").Where(app => ((string)app.Attribute("name") ?? "").EndsWith(id)).Remove();
                if (filterExisted || root.HasElements) root.Save(filter); else File.Delete(filter);
            }
            foreach (string app in new[] { "up", "down" })
                if (Directory.Exists(Path.Combine(home, App(app)))) Directory.Delete(Path.Combine(home, App(app)), true);
        }

        private string App(string kind)
        {
            return "helpertest-" + kind + "-" + id;
        }

        private string AddApp(string kind)
        {
            string folder = Path.Combine(home, App(kind));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "calterio.conf"), "application.name=" + App(kind) + "\n");
            string connectInfo = "{\"connect_info\":{\"application.name\":\"" + App(kind) + "\"}}";
            File.WriteAllText(Path.Combine(folder, "connect_info.json"), connectInfo);
            return connectInfo;
        }

        [Fact]
        public void RunningApplicationsSendTheirConnectInfo()
        {
            sleeper = Process.Start("sleep", "120");
            string up = AddApp("up"), down = AddApp("down");
            XElement root = filterExisted ? XElement.Load(filter) : new XElement("applications");
            root.Add(new XElement("application", new XAttribute("name", App("up")), new XAttribute("executable", "sleep.exe_1.0")),
                new XElement("application", new XAttribute("name", App("down")), new XAttribute("executable", "helpertest" + id + ".exe")));
            root.Save(filter);
            var manager = new AppHealthManager(run.Config());

            manager.SendMonitoredApplicationStatus(null);

            Assert.Contains(up, run.Received());
            Assert.DoesNotContain(down, run.Received());
        }

        [Fact]
        public void StandaloneAndServiceApplicationsAreUpByTheirProcessOrService()
        {
            sleeper = Process.Start("sleep", "120");
            var manager = new AppHealthManager(run.Config());

            // The executable is matched without its version suffix and its .exe.
            Assert.True(manager.IsProcessRunningByMonitorName(new XElement("application", new XAttribute("executable", "sleep.EXE"))));
            Assert.True(manager.IsProcessRunningByMonitorName(new XElement("application", new XAttribute("executable", "sleep_2.0"))));
            Assert.False(manager.IsProcessRunningByMonitorName(new XElement("application", new XAttribute("executable", "helpertest" + id + ".exe"))));
            Assert.False(manager.IsProcessRunningByMonitorName(new XElement("application", new XAttribute("executable", " "))));
            // A Windows service counts as down when the service manager cannot tell (on Mono it is not implemented).
            Assert.False(manager.IsServiceRunningByMonitorName(new XElement("windowsService", new XAttribute("ServiceName", "cron"))));
        }
    }
}
