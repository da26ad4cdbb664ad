/*
 * View-model and Utility tests for the health monitor UI, run against an agent folder that each
 * test writes under its own temporary root. Write places config and info files under
 * root/DotNetAgent; a test then builds MonitorsViewModel or ServiceMonitorsViewModel, or calls a
 * Utility helper for diagnostics, backup and restore, and checks what was parsed or which archive
 * entries were written. Entries reads zip entry names with any leading slash removed. The metadata
 * test serves HTTP on a loopback listener reached through the process-wide default proxy.
 */
using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Util;
using DotNetAgent.HealthMonitor.ViewModel;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The jobs share the staging folder Utility.TempDataPath and the process-wide web proxy.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HealthMonitorUI.Tests
{
    public class HealthMonitorTests : IDisposable
    {
        /// <summary>
        /// A random name gives each test instance its own root; the agent folder sits one level
        /// down so a sibling DotNetCoreAgent folder can sit beside it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "hmui-" + Path.GetRandomFileName());
        private readonly string agentPath;

        public HealthMonitorTests()
        {
            agentPath = Path.Combine(root, "DotNetAgent");
            Directory.CreateDirectory(agentPath);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Parent folders are created first, so paths with subfolders such as Shop#81/... can be
        /// written in one call.
        /// </summary>
        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(agentPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // Visibility lives in PresentationCore, which only the stand-in beside the tests gives on Mono.
        private static string Visibility(object model, string property)
        {
            // The property is read by reflection and compared as text, so the test needs no
            // compile-time reference to the property's type; ToString gives Visible or Collapsed.
            return model.GetType().GetProperty(property).GetValue(model).ToString();
        }

        private static string[] Entries(string zipFile)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipFile))
            {
                // Leading slashes are trimmed so names compare the same whether or not the archive
                // stored them.
                return zip.Entries.Select(e => e.FullName.TrimStart('/')).ToArray();
            }
        }

        [Fact]
        public void StatusWindowShowsApplicationsFromTheAgentFolders()
        {
            // Root settings: licence key, INFO log level, app filters on, cloud detection off so
            // no metadata request is made, and host name box1.
            Write("calterio.conf", "license.key=eu_0123abcd\ncalterio.log.level=INFO\nuse.app.filters=true\nignore.cloud.detection=true\nhost.name=box1\n");
            // The folder name Shop#81 gives Name Shop and ApplicationType 81; status 702 gives
            // LicenseExceeded.
            Write("Shop#81/calterio.net.info", "instance_id=11\ninstancemanaged=true\nmonitor.status=702\n");
            Write("Shop#81/calterio.conf", "application.name=Shop\ncalterio.log.level=DEBUG\n");
            // Api has no config of its own, so its log level falls back to the root INFO; status 0
            // gives NotRunning.
            Write("Api/calterio.net.info", "instance_id=12\nmonitor.status=0\n");
            Write("AgentLogs/agent.log", "log");
            Write("Monitors/calterio.monitor", "monitor.enabled=true");
            // Only folders with an info file become monitors: AgentLogs, Monitors and NoInfo have
            // none, so the list is Api and Shop.
            Write("NoInfo/calterio.conf", "application.name=NoInfo");

            MonitorsViewModel vm = new MonitorsViewModel(agentPath);

            // The names are sorted first because the view model's order is not fixed.
            Assert.Equal(new[] { "Api", "Shop" }, vm.Monitors.Select(m => m.Name).OrderBy(n => n));
            MonitorViewModel shop = vm.Monitors.Single(m => m.Name == "Shop");
            Assert.Equal("11", shop.ID);
            Assert.Equal("81", shop.ApplicationType);
            // The application's own DEBUG level overrides the root INFO.
            Assert.Equal("DEBUG", shop.LogLevel);
            Assert.Equal(MonitorStatus.LicenseExceeded, shop.MonitorStatus);
            Assert.Equal("Visible", Visibility(shop.Status, "IsLicenseExceeded"));
            Assert.Equal("Collapsed", Visibility(shop, "IsRestartWindowsServiceNeeded"));

            // No agent service runs here, so the application that has sent nothing needs a restart.
            MonitorViewModel api = vm.Monitors.Single(m => m.Name == "Api");
            Assert.Equal("INFO", api.LogLevel);
            Assert.Equal(MonitorStatus.NotRunning, api.MonitorStatus);
            Assert.Equal("Visible", Visibility(api, "IsRestartWindowsServiceNeeded"));

            // The communication status combines the root licence key with Shop's 702 status:
            // connected, but over the licence count.
            var communication = vm.Application.Status.CommunicationStatus;
            Assert.Equal("eu_0123abcd", communication.LicenseKey);
            Assert.Equal(Utility.GetSite24x7DataCentreHost("eu_0123abcd"), communication.ApmHost);
            Assert.True(communication.IsServerConnected);
            Assert.True(communication.IsLicenseCountExceeded);
            Assert.StartsWith("License Instance count exceeded", communication.LastKnownError);
            Assert.True(vm.Application.Status.IsInstalled);
            Assert.True(vm.Application.Status.IsAppFilterUsed);
            Assert.False(vm.Application.Status.IsServiceRunning);
            // With cloud detection off, the host type is WINDOWS and the name comes from
            // host.name.
            Assert.Equal("WINDOWS", vm.HostType);
            Assert.Equal("box1", vm.HostName);
        }

        [Fact]
        public void ServicesScreenShowsTheFilteredWindowsServices()
        {
            Write("calterio.conf", "calterio.log.level=WARN\nignore.cloud.detection=true\n");
            Write("windows_appfilter.conf", "include.service.names={\"billing_billing.svc.exe_2.1.0.0\":\"Billing Service\",\"mailer_mail.exe\":\"Mailer\"}\n");
            // Only billing has an agent folder; its status 700 gives Started.
            Write("billing/calterio.net.info", "instance_id=21\nmonitor.status=700\n");

            ServiceMonitorsViewModel vm = new ServiceMonitorsViewModel(agentPath);

            Assert.Equal(2, vm.Monitors.Count);
            MonitorViewModel billing = vm.Monitors.Single(m => m.ServiceName == "billing");
            Assert.Equal("Billing Service", billing.Name);
            Assert.Equal("billing_billing.svc.exe_2.1.0.0", billing.FullName);
            Assert.Equal("21", billing.ID);
            Assert.Equal(MonitorStatus.Started, billing.MonitorStatus);
            // No such Windows service runs here, so its service status is Stopped.
            Assert.Equal(WindowsServiceStatus.Stopped, billing.WindowsServiceStatus);

            MonitorViewModel mailer = vm.Monitors.Single(m => m.ServiceName == "mailer");
            // mailer has no agent folder, so it takes the root WARN level and shows NotRunning
            // with a restart offered.
            Assert.Equal("WARN", mailer.LogLevel);
            Assert.Equal(MonitorStatus.NotRunning, mailer.MonitorStatus);
            Assert.Equal("Visible", Visibility(mailer, "IsRestartWindowsServiceNeeded"));
            vm.SelectedMonitor = mailer;
            // Selecting mailer is what makes the restart command executable.
            Assert.True(vm.RestartServiceCommand.CanExecute(null));
        }

        [Fact]
        public void DiagnosticsZipHoldsAgentFoldersLogsAndSystemInfo()
        {
            // A log folder named by calterio.log.dir is stored in the archive under
            // DotNetAgent/CustomLogs.
            string customLogs = Path.Combine(root, "logs");
            Directory.CreateDirectory(customLogs);
            File.WriteAllText(Path.Combine(customLogs, "custom.log"), "custom");
            Write("calterio.conf", "ignore.cloud.detection=true\ncalterio.log.dir=" + customLogs + "\n");
            Write("AgentLogs/agent.log", "agent log");
            Write("Shop/calterio.net.info", "monitor.status=700\n");
            // The DotNetCoreAgent folder beside the agent folder is archived under its own name.
            Directory.CreateDirectory(Path.Combine(root, "DotNetCoreAgent"));
            File.WriteAllText(Path.Combine(root, "DotNetCoreAgent", "core.log"), "core");
            string zipFile = Path.Combine(root, "diag.zip");

            MonitorsViewModel vm = new MonitorsViewModel(agentPath);
            vm.MakeDiagnostics(zipFile);

            string[] entries = Entries(zipFile);
            Assert.Contains("DotNetAgent/AgentLogs/agent.log", entries);
            Assert.Contains("DotNetAgent/Shop/calterio.net.info", entries);
            Assert.Contains("DotNetAgent/CustomLogs/custom.log", entries);
            Assert.Contains("DotNetCoreAgent/core.log", entries);
            Assert.Contains(entries, e => e.EndsWith("_system.info"));
            Assert.Equal(100, vm.DiagnosticsProgressCount);
            // The staging folder is removed after the archive is written.
            Assert.False(Directory.Exists(Utility.TempDataPath));
        }

        [Fact]
        public void DiagnosticsZipStopsAtTenMegabytes()
        {
            // Fourteen 1 MiB files of seeded random bytes make about 14 MiB that barely compress.
            Random random = new Random(1);
            byte[] data = new byte[1024 * 1024];
            for (int i = 0; i < 14; i++)
            {
                random.NextBytes(data);
                File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(agentPath, "AgentLogs")).FullName, i + ".log"), data);
            }
            string zipFile = Path.Combine(root, "diag.zip");

            Utility.MakeDiagnosticZipFile(null, zipFile, false, false, Path.Combine(agentPath, "AgentLogs"), agentPath, agentPath, Path.Combine(root, "none"));

            long size = new FileInfo(zipFile).Length;
            // The range expects the archive to reach at least 10 MiB but stay under 12 MiB, well
            // short of all 14 files.
            Assert.InRange(size, 10L * 1024 * 1024, 12L * 1024 * 1024);
        }

        [Fact]
        public void DiagCommandLineWritesTheZipIntoTheGivenFolder()
        {
            string folder = Path.Combine(root, "out");
            // CommandLineUtil joins the folder with a Windows separator; on Linux that names a folder "out\".
            Directory.CreateDirectory(folder + "\\");

            // The folder argument carries a trailing double quote; the check below expects the
            // archive in the folder "out\" made above.
            CommandLineUtil.HandleCommand(new[] { "-diag", folder + "\"" });

            // With no agent folders on this machine the archive is empty, but it is written.
            Assert.True(File.Exists(Path.Combine(folder + "\\", "DotNetAgentDiagnostics.zip")));
        }

        [Fact]
        public void BackUpAndRestoreBringTheConfigFilesBack()
        {
            // All five root config files are written; standalone_appfilter.xml gets valid XML, the
            // others only text that marks where they came from.
            foreach (string name in new[] { "calterio.conf", "appfilter.conf", "standalone_appfilter.xml", "windows_appfilter.conf", "custom_instrumentation.json" })
            {
                Write(name, name == "standalone_appfilter.xml" ? "<applications enabled=\"true\"/>" : "orig=" + name);
            }
            Write("Shop/calterio.conf", "application.name=Shop");
            Write("Shop/calterio.net.info", "instance_id=1");
            string backup = Path.Combine(root, "backup.zip");

            Utility.MakeBackUpConfigFile(backup, agentPath);

            string[] entries = Entries(backup);
            Assert.Contains("DotNetAgent/calterio.conf", entries);
            Assert.Contains("DotNetAgent/Shop/calterio.conf", entries);
            // Only config files are backed up from application folders; info files are left out.
            Assert.DoesNotContain("DotNetAgent/Shop/calterio.net.info", entries);

            Write("calterio.conf", "changed=1");
            Write("Shop/calterio.conf", "changed=1");
            MonitorsViewModel vm = new MonitorsViewModel(agentPath);
            // The view model is passed so restore can report progress through
            // RestoreConfigProgressCount.
            Utility.RestoreConfigFiles(vm, backup, agentPath);

            Assert.Equal("orig=calterio.conf", File.ReadAllText(Path.Combine(agentPath, "calterio.conf")));
            Assert.Equal("application.name=Shop", File.ReadAllText(Path.Combine(agentPath, "Shop", "calterio.conf")));
            Assert.True(vm.RestoreConfigProgressCount >= 20);
            Assert.False(Directory.Exists(Utility.TempDataPath));
        }

        [Fact]
        public void BackUpWithAMissingConfigFileWritesNoArchive()
        {
            // Only one of the five root config files exists here.
            Write("calterio.conf", "a=1");
            string backup = Path.Combine(root, "backup.zip");

            Utility.MakeBackUpConfigFile(backup, agentPath);

            // With a file missing, no archive is written and the staging folder is removed as
            // well.
            Assert.False(File.Exists(backup));
            Assert.False(Directory.Exists(Utility.TempDataPath));
        }

        /// <summary>
        /// Rows: prefixes are matched without regard to case (EU_), in_hd_ gives a host starting
        /// with hd, in_ a host ending in .in, and an unknown prefix, no prefix or a bare trailing
        /// underscore the default host.
        /// </summary>
        [Theory]
        [InlineData("EU_abc123", ".eu")]
        [InlineData("in_hd_abc123", "hd")]
        [InlineData("in_abc123", ".in")]
        [InlineData("xx_abc123", null)]
        [InlineData("abc123", null)]
        [InlineData("abc123_", null)]
        public void DataCentreHostFollowsTheLicenceKeyPrefix(string licenseKey, string expected)
        {
            string host = Utility.GetSite24x7DataCentreHost(licenseKey);
            // The default host is whatever a null key gives.
            string defaultHost = Utility.GetSite24x7DataCentreHost(null);

            if (expected == null)
                Assert.Equal(defaultHost, host);
            else if (expected.StartsWith("."))
                Assert.True(host.EndsWith(expected) && !host.StartsWith("hd"), host);
            else
                Assert.StartsWith(expected, host);
        }

        [Fact]
        public void CloudDetectionNamesTheHostFromTheMetadataService()
        {
            // Cloud detection is not turned off here, so building the view model queries the
            // metadata address.
            Write("calterio.conf", "license.key=us_abc\n");
            TcpListener metadata = new TcpListener(IPAddress.Loopback, 0);
            metadata.Start();
            Task server = Task.Run(() => ServeMetadata(metadata));
            // The default proxy is process-wide, so the previous one is kept and restored in
            // finally.
            IWebProxy previous = WebRequest.DefaultWebProxy;
            // The metadata address that the code names is reached through a proxy on this machine.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)metadata.LocalEndpoint).Port);
            try
            {
                MonitorsViewModel vm = new MonitorsViewModel(agentPath);

                Assert.Equal("AWS", vm.HostType);
                Assert.Equal("i-0abc", vm.HostName);
            }
            finally
            {
                WebRequest.DefaultWebProxy = previous;
                // Stopping the listener makes the serving loop's AcceptTcpClient throw, which ends
                // the task.
                metadata.Stop();
            }
        }

        // Answers the AWS metadata paths and 404 to every other path, one request per connection.
        private static void ServeMetadata(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        StreamReader reader = new StreamReader(stream);
                        string requestLine = reader.ReadLine() ?? string.Empty;
                        // Header lines are skipped up to the blank line that ends them.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        // The path is the second token of the request line; through a proxy it is
                        // a full URL, so it is matched with EndsWith.
                        string path = requestLine.Split(' ').Length > 1 ? requestLine.Split(' ')[1] : string.Empty;
                        bool aws = path.EndsWith("/latest/meta-data") || path.EndsWith("/latest/meta-data/instance-id");
                        // The meta-data listing answers instance-id, the instance-id path answers
                        // i-0abc, and any other path gets 404 with body no.
                        string body = path.EndsWith("instance-id") ? "i-0abc" : (aws ? "instance-id" : "no");
                        // Content-Length uses body.Length, which equals the byte count because the
                        // body is ASCII; Connection: close matches one request per connection.
                        byte[] response = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n{2}",
                            aws ? "200 OK" : "404 Not Found", body.Length, body));
                        stream.Write(response, 0, response.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }
    }
}
