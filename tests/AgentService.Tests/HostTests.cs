/*
 * Runs the agent Windows service end to end under mono-service, and calls some of its parts
 * directly. Before each test the constructor enables one monitor file and writes
 * multimonitor=false to service.conf. Dispose restores the agent folder's files through
 * AgentFolder and deletes the service config. RunService is the shared path: it notes the log's
 * length, starts the service with a local event log in the test's temp folder, waits for its
 * started event, runs the test's action, stops it with SIGTERM, and returns only the log text
 * written since. The factory, monitor-config and ServiceManager tests run in this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DotNetAgent.AgentService;
using DotNetAgent.AgentService.Monitoring;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Util;
using DotNetAgent.WindowsService;
using AgentRun.Tests;
using Xunit;

namespace AgentServiceTests
{
    /// <summary>
    /// The agent Windows service (015 WindowsService) and what it hosts: its start and stop, the IIS app-pool recycles, the
    /// VM-extension status and the performance monitors. Its files are those of the agent folder.
    /// </summary>
    public class HostTests : IDisposable
    {
        private static readonly string Agent = AgentUtility.GetDotNetAgentPath();
        // StartHost joins this name with a literal '\' (on Linux a file beside the agent folder); AzureUtility reads the other.
        private static readonly string HostServiceConf = Agent + "\\service.conf";
        private readonly string monitors = AgentUtility.GetMonitorsPath();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test takes its own snapshot of the
        /// agent folder's info and shutdown files and restores it on Dispose.
        /// </summary>
        private readonly AgentFolder folder = new AgentFolder();
        /// <summary>
        /// A temp folder for each test, holding configs, the mono-service lock file and the
        /// event-log folder.
        /// </summary>
        private readonly string dir = Run.TempFolder("host");

        public HostTests()
        {
            Directory.CreateDirectory(monitors);
            File.WriteAllText(Path.Combine(monitors, "calterio.monitor"), "monitor.enabled=true\n");
            File.WriteAllText(HostServiceConf, "multimonitor=false\n");
        }

        public void Dispose()
        {
            folder.Dispose();
            // Removes the config the Azure test writes. File.Delete does nothing when the file is
            // absent.
            File.Delete(AgentUtility.GetServiceConfigPath());
        }

        /// <summary>The agent's log: calterio.log.dir of the agent folder's calterio.conf, else AgentLogs.</summary>
        private static string ServiceLog()
        {
            // A null result or an empty calterio.log.dir falls back to AgentLogs. For example,
            // calterio.log.dir=/tmp/x gives /tmp/x/DotNetAgent.WindowsService.log.
            var conf = PropertyFileReader.ReadFromFile(AgentUtility.GetConfigPath());
            string logs = conf != null ? conf.GetStringProperty("calterio.log.dir", "") : "";
            return Path.Combine(logs.Length > 0 ? logs : Path.Combine(Agent, "AgentLogs"), "DotNetAgent.WindowsService.log");
        }

        private static string ReadFrom(string file, long offset)
        {
            if (!File.Exists(file))
                return "";
            // FileShare.ReadWrite lets this open a log that the service may still hold open for
            // writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The clamp keeps the seek within the file. If 500 bytes were noted and the log
                // now holds 200, reading starts at 200 and gives "".
                stream.Seek(Math.Min(offset, stream.Length), SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>The service's event-log entries (Mono's local event log in the test's folder).</summary>
        private string[] Events()
        {
            string events = Path.Combine(dir, "eventlog");
            // Reads every .log file under eventlog, at any depth. A missing folder means no
            // entries yet.
            return Directory.Exists(events) ? Directory.GetFiles(events, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray() : new string[0];
        }

        /// <summary>
        /// Runs the service through its Main under mono-service (in the foreground), waits until its host has started, does
        /// what the test asks while it runs, then ends it as an SCM stop does on Linux (SIGTERM) and gives what it logged.
        /// </summary>
        private string RunService(Action running, params string[] env)
        {
            // mono-service's -l option writes the service's process id to lockFile, and the
            // SIGTERM below reads it back.
            string log = ServiceLog(), lockFile = Path.Combine(dir, "lock");
            // Only text appended after this length is returned, so lines left by earlier runs in
            // the same log cannot satisfy a test's assertions.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            var environment = new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "eventlog") } };
            // env holds name/value pairs, so ("IIS_STANDIN_FILE", path) becomes one variable. A
            // repeated name keeps its last value.
            for (int i = 0; i < env.Length; i += 2)
                environment[env[i]] = env[i + 1];
            // -d runs the service from the test binaries' folder, where
            // DotNetAgent.WindowsService.exe sits.
            Process service = Service.Start("mono-service", "--no-daemon -l:" + lockFile + " -d:" + Service.Bin + " DotNetAgent.WindowsService.exe", environment);
            // The empty handlers and asynchronous reads drain the redirected output and error
            // streams, so the service cannot block on a full pipe.
            service.OutputDataReceived += (s, e) => { };
            service.ErrorDataReceived += (s, e) => { };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            try
            {
                // Waits up to 90 s for the start event before running the action.
                Service.WaitFor(() => Events().Any(e => e.Contains("Service started successfully")));
                running();
                // Trim drops the newline after the process id in the lock file.
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                // Allows 60 s for the stop. On a timeout the assertion fails, and finally kills
                // the process.
                Assert.True(service.WaitForExit(60000));
                return ReadFrom(log, before);
            }
            finally
            {
                // Runs after a failed wait or assertion as well, so the service process is not
                // left running.
                if (!service.HasExited)
                    service.Kill();
            }
        }

        [Fact]
        public void MonoServiceStartsTheServiceThroughMainAndSigtermStopsIt()
        {
            string log = RunService(() => { });

            Assert.Contains("Configuration initialized.", log);
            Assert.Contains("Host stopped", log);
            Assert.Contains(Events(), e => e.Contains("Host started"));
            Assert.Contains(Events(), e => e.Contains("service was stopped"));
        }

        [Fact]
        public void MultimonitorPicksTheMultiInstanceService()
        {
            string multi = Path.Combine(dir, "multi.conf"), single = Path.Combine(dir, "single.conf");
            File.WriteAllText(multi, "multimonitor=true\n");
            File.WriteAllText(single, "host.type=WINDOWS\n");
            IDotNetAgentService multiService = null, singleService = null;
            // The single-instance service names the thread it is made on, as its host's thread: one of its own.
            var thread = new Thread(() =>
            {
                // multi.conf sets multimonitor=true, while single.conf has only host.type and no
                // multimonitor key.
                multiService = new AgentServiceFactory(multi).CreateAgentService();
                singleService = new AgentServiceFactory(single).CreateAgentService();
            });
            thread.Start();
            // Join makes sure both services are assigned before they are checked.
            thread.Join();

            Assert.IsType<DotNetAgentInstanceService>(multiService);
            Assert.IsType<DotNetAgentService>(singleService);
        }

        [Fact]
        public void StartAndStopRecycleTheStartedAppPools()
        {
            string iis = Path.Combine(dir, "iis.xml");
            // ShopPool is Started and has a worker process, while Idle is Stopped. Both recycle
            // counters start at 0 and are read back from this same file.
            File.WriteAllText(iis, "<iis><site name=\"Shop\" id=\"1\"><application path=\"/\" applicationPool=\"ShopPool\" /></site>"
                + "<applicationPool name=\"ShopPool\" state=\"Started\" recycles=\"0\" /><applicationPool name=\"Idle\" state=\"Stopped\" recycles=\"0\" />"
                + "<workerProcess processId=\"4711\" appPoolName=\"ShopPool\" /></iis>");
            // Reloads the file on every call so it sees what the service wrote. Single throws if
            // the pool name is missing or repeated.
            Func<string, string> recycles = pool => System.Xml.Linq.XDocument.Load(iis).Root.Elements("applicationPool")
                .Single(p => (string)p.Attribute("name") == pool).Attribute("recycles").Value;

            // The action returns once the start has recycled ShopPool. The stop recycles it again,
            // giving 2, and the stopped Idle pool stays at 0.
            RunService(() => Service.WaitFor(() => recycles("ShopPool") == "1"), "IIS_STANDIN_FILE", iis);

            Assert.Equal("2", recycles("ShopPool"));
            Assert.Equal("0", recycles("Idle"));
        }

        [Fact]
        public void OnAnAzureVmTheExtensionHandlerGetsTheStartAndStopStatus()
        {
            string handler = Directory.CreateDirectory(Path.Combine(dir, "handler")).FullName;
            string script = Path.Combine(handler, "status.exe");
            // A shell script that appends its arguments to status.txt beside it, one line per
            // call, each argument followed by '|'. That is why the expected lines end with '|'.
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s|' \"$@\" >> \"$(dirname \"$0\")/status.txt\"\necho >> \"$(dirname \"$0\")/status.txt\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            File.WriteAllText(AgentUtility.GetServiceConfigPath(), "host.type=azurevmextncalterio\nhandler.location=" + handler + "\n");

            string statusFile = Path.Combine(handler, "status.txt");
            // The wait ends after the first call (the start). The stop's call then adds the second
            // line.
            RunService(() => Service.WaitFor(() => File.Exists(statusFile)));

            string[] status = File.ReadAllLines(statusFile);
            Assert.Equal("status|enableapmagent|successfully started agent (v6.0.2)|Evsavo.EvsavoCalteRioExtn|2|0|" + handler + "|", status[0]);
            Assert.Equal("status|disableapmagent|successfully stopped agent (v6.0.2)|Evsavo.EvsavoCalteRioExtn|2|0|" + handler + "|", status[1]);
        }

        [Fact]
        public void MonitorFilesGiveTheirSettingsAndTheirMonitorType()
        {
            string iis = Path.Combine(dir, "iis.monitor"), perfmon = Path.Combine(dir, "perfmon.monitor"), other = Path.Combine(dir, "other.monitor");
            File.WriteAllText(iis, "monitor.type=IIS\nmonitor.enabled=true\nmonitor.interval=5000\nmonitor.configfile=IISMetrics.xml\n"
                + "monitor.operations=data,connect\nmonitor.data.url=perfdata\n");
            File.WriteAllText(perfmon, "monitor.type=PerfMon\n");
            File.WriteAllText(other, "monitor.type=Other\n");

            // configfile is resolved against the monitor file's folder, so IISMetrics.xml becomes
            // dir/IISMetrics.xml. Operations are split on commas, and OperationAPIs holds one
            // monitor.<op>.url key per operation in that order.
            var config = PerformanceMonitorServiceConfig.GetConfig(iis);
            Assert.True(config.Enabled);
            Assert.Equal(5000, config.Interval);
            Assert.Equal(Path.Combine(dir, "IISMetrics.xml"), config.ConfigFile);
            Assert.Equal(new[] { "data", "connect" }, config.Operations);
            Assert.Equal("perfdata", config.OperationAPIs["monitor.data.url"]);
            Assert.Equal("monitor.connect.url", config.OperationAPIs.Keys.Last());
            // A file with only a type gets the defaults: disabled, with an interval of 60000.
            var defaults = PerformanceMonitorServiceConfig.GetConfig(perfmon);
            Assert.False(defaults.Enabled);
            Assert.Equal(60000, defaults.Interval);

            // The type is chosen from monitor.type. IIS gets IISMonitoringService, while PerfMon
            // and an unknown type both get PerformanceMonitoringService.
            Assert.IsType<IISMonitoringService>(ServiceManager.GetMonitoringService(iis));
            Assert.IsType<PerformanceMonitoringService>(ServiceManager.GetMonitoringService(perfmon));
            Assert.IsType<PerformanceMonitoringService>(ServiceManager.GetMonitoringService(other));
        }

        [Fact]
        public void MonitorFilesStartMonitorsThatRecordEveryInterval()
        {
            string iis = Path.Combine(dir, "iis.xml");
            File.WriteAllText(iis, "<iis><site name=\"Shop\" id=\"1\"><binding protocol=\"http\" bindingInformation=\"*:8080:\" />"
                + "<application path=\"/\" applicationPool=\"ShopPool\" /></site><applicationPool name=\"ShopPool\" />"
                + "<workerProcess processId=\"4711\" appPoolName=\"ShopPool\" /></iis>");
            // Maps each monitor type to a fragment that its sends should contain. Splitting on the
            // fragment gives more than two parts only when it occurs at least twice, that is,
            // after two or more records.
            var records = new Dictionary<string, string> { { "PerfMon", "\"_Total\":{\"CPU\":{\"Busy\":" }, { "IIS", "\"ShopPool\":{\"ST\":1," } };
            foreach (string type in records.Keys)
            {
                // Each monitor's communication writes its sends to <base folder>\<type>.log (a literal '\' after the service's folder).
                File.Delete(string.Format("{0}\\{1}.log", Service.Bin, type));
                // The svctest- prefix marks the files that finally deletes. The interval of 1000
                // ms gives one record a second.
                File.WriteAllText(Path.Combine(monitors, "svctest-" + type + ".monitor"), "monitor.type=" + type
                    + "\nmonitor.enabled=true\nmonitor.interval=1000\nmonitor.configfile=" + Path.Combine(Service.Bin, "MetricsConfig.xml") + "\n");
            }
            try
            {
                // Each monitor has its own thread: it connects after its first minute's wait, then records once a second.
                RunService(() =>
                {
                    foreach (var record in records)
                    {
                        string sends = string.Format("{0}\\{1}.log", Service.Bin, record.Key);
                        // Allows 180 s for each type to cover the first minute's wait before
                        // connecting.
                        Service.WaitFor(() => File.Exists(sends) && File.ReadAllText(sends).Split(new[] { record.Value }, StringSplitOptions.None).Length > 2, 180);
                    }
                }, "IIS_STANDIN_FILE", iis);
            }
            finally
            {
                // Runs even on failure, so later service runs do not pick up these monitors.
                foreach (string type in records.Keys)
                    File.Delete(Path.Combine(monitors, "svctest-" + type + ".monitor"));
            }
        }
    }
}
