/*
 * Checks the agent settings program by loading and saving through its view model, ConfigViewModel,
 * against the real agent folders. The constructor snapshots every agent and .NET Core file listed
 * below, then writes fixtures into the agent folder, a monitor subfolder, the .NET Core folder and
 * a temp install folder holding the exporter configuration and the IIS server file; Dispose writes
 * the snapshots back. Each test loads a view model, waits for its filter lists, changes values,
 * saves through SaveAllCommand or a filter's own Save, and reads the files back, mostly with the
 * agent's own readers. Tests run one at a time because they share these folders and process-wide
 * variables.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Config;
using DotNetAgent.SettingsUI.Commands;
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.SettingsUI.Validation;
using DotNetAgent.SettingsUI.ViewModel;
using DotNetAgent.Util;
using JSONAdaptor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Xunit;

// The jobs share the agent folders and process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SettingsUI.Tests
{
    /// <summary>
    /// The settings program edits the real agent folders (ProgramData, /usr/share under Mono), which other test
    /// projects use too: every file written there is put back afterwards, and the monitor folder is the tests' own.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Agent-folder files that the fixture writes or a save may rewrite; each is snapshotted
        /// before the test and restored by Dispose.
        /// </summary>
        private static readonly string[] AgentFiles = { "calterio.conf", "service.conf", "background_transaction.conf", "appfilter.conf",
            "windows_appfilter.conf", "standalone_appfilter.xml", "update.conf", "transaction_merge_patterns.conf" };
        /// <summary>
        /// Files of the .NET Core agent folder, handled the same way.
        /// </summary>
        private static readonly string[] CoreFiles = { "calterio.conf", "appfilter.config", "windowsservice_appfilter.config", "netcore_appfilter.config" };
        /// <summary>
        /// License key that encrypts the fixture's proxy password; the save test replaces it with
        /// NewKey and expects the password encrypted again under the new key.
        /// </summary>
        private const string Key = "ab12cd34ef56gh78";
        private const string NewKey = "zz98yy76xx54ww32";

        private readonly string agentPath = AgentUtility.GetDotNetAgentPath();
        private readonly string corePath = AgentUtility.GetDotNetCoreAgentPath();
        /// <summary>
        /// A randomly named subfolder of the agent folder with a monitor's own files; saves are
        /// expected to carry shared settings into it while its own application.name stays.
        /// </summary>
        private readonly string monitorPath;
        /// <summary>
        /// Temp folder set as the install path; it holds the exporter configuration and the IIS
        /// server file.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "settingsui-" + Path.GetRandomFileName());
        /// <summary>
        /// Snapshot per file path: the bytes found at start, or null when the file did not exist,
        /// which tells Dispose to delete it.
        /// </summary>
        private readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();
        // The install folder variable that SaveCommand reads (a private constant there).
        private readonly string installPathVariable = (string)typeof(SaveCommand).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(f => f.Name.EndsWith("_APM_INSTALL_PATH")).GetValue(null);

        public SettingsTests()
        {
            // Taken before any fixture is written, so Dispose puts back what was there before the
            // test.
            foreach (string file in AgentFiles.Select(f => Path.Combine(agentPath, f)).Concat(CoreFiles.Select(f => Path.Combine(corePath, f))))
                saved[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
            monitorPath = Path.Combine(agentPath, "SettingsUITests" + Path.GetRandomFileName());
            // Sends the install-folder lookups of SaveCommand, and with them the exporter
            // configuration, to the temp folder.
            Environment.SetEnvironmentVariable(installPathVariable, root);
            // The settings program reads IIS sites, applications and pools from this file, written
            // below.
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", Path.Combine(root, "iis.xml"));
            // The flag is static and outlives a test, so each test starts with it off; the save
            // test turns it on.
            AppFilterModel.ServiceRunning = false;

            // Main agent configuration: license key, collector host and port, direct
            // communication, a proxy whose password is encrypted with Key, thresholds and the log
            // level.
            Write(agentPath, "calterio.conf", "license.key=" + Key + "\napm.host=collector.local\napm.port=8443\nWELREREL_COMMUNICATION_MODE=Direct\n" +
                "behind.proxy=true\nproxy.server.host=proxy.local\nproxy.server.port=3128\nproxy.auth.username=user\n" +
                "proxy.auth.password=" + PasswordConverter.EncryptPasswordAES("pass", Key, "") + "\n" +
                "apdex.threshold=0.7\ntransaction.trace.threshold=3.5\ntransaction.trace.sql.stacktrace.threshold=1.5\ncalterio.log.level=DEBUG\n");
            // The monitor's own configuration: a name of its own and an outdated host that a save
            // must overwrite.
            Write(monitorPath, "calterio.conf", "application.name=Shop\napm.host=old\n");
            // startservice=false loads as CanServiceAutoStart false.
            Write(agentPath, "service.conf", "startservice=false\nmultimonitor=true\niisreset=true\n");
            Write(agentPath, "background_transaction.conf", "bgtransaction.trace.threshold=4.5\nbgtransaction.tracking.enabled=false\n");
            Write(monitorPath, "background_transaction.conf", "bgtransaction.trace.threshold=4.5\n");
            // scheduleddayofweek loads as a DayOfWeek value and is saved back by name.
            Write(agentPath, "update.conf", "autoupgrade.enabled=true\nscheduledtime=14:00\nscheduleddayofweek=Friday\n");
            // Both folders get the same filter and rewrite files, so a save can be checked in
            // each.
            foreach (string folder in new[] { agentPath, monitorPath })
            {
                Write(folder, "appfilter.conf", "use.app.filters=true\ninclude.app.names={\"Default Web Site/shop\":\"Shop\"}\n");
                Write(folder, "windows_appfilter.conf", "enable.windows.services=true\ninclude.service.names={\"svc_svc.exe_1.0\":\"Svc\"}\n");
                // The first line is a comment that a save keeps at the top; each other line is
                // pattern=name.
                Write(folder, "transaction_merge_patterns.conf", "# URL pattern=transaction name\n/shop/*=Shop\n/cart/*=Cart\n");
            }
            // Standalone monitoring off: turning it on sets machine environment variables, which Mono ignores (SaveCommand then throws).
            Write(agentPath, "standalone_appfilter.xml", "<config enabled=\"false\"><applications><application executable=\"App.exe_1.0\" name=\"App\" /></applications></config>");
            // The .NET Core agent's IIS filter, with the shop application on its own pool.
            Write(corePath, "appfilter.config", "<applications enable.appfilter=\"True\"><application ApplicationPath=\"Default Web Site/shop\" AppPoolName=\"ShopPool\" MonitorName=\"Shop\" /></applications>");
            // Old exporter values that a save must replace with the new key, host and proxy.
            Write(root, "Data Exporter/conf/configuration.json", "{\"license.key\":\"old\",\"apm.host\":\"old\",\"proxy.url\":\"http://old:1\"}");
            // One site with a root application on DefaultAppPool and /shop on ShopPool, so
            // recycling can be checked per pool.
            Write(root, "iis.xml", "<iis><site name=\"Default Web Site\" id=\"1\"><binding protocol=\"http\" bindingInformation=\"*:80:\" />" +
                "<application path=\"/\" applicationPool=\"DefaultAppPool\" /><application path=\"/shop\" applicationPool=\"ShopPool\" /></site>" +
                "<applicationPool name=\"DefaultAppPool\" /><applicationPool name=\"ShopPool\" /></iis>");
        }

        public void Dispose()
        {
            // Files that existed are restored byte for byte; files that did not exist are deleted.
            foreach (KeyValuePair<string, byte[]> file in saved)
            {
                if (file.Value != null)
                    File.WriteAllBytes(file.Key, file.Value);
                // A calterio.conf stays: other tests of the agent folders may have written it meanwhile.
                else if (Path.GetFileName(file.Key) != "calterio.conf")
                    File.Delete(file.Key);
            }
            // The monitor folder and the temp install folder belong to the test and go entirely.
            Directory.Delete(monitorPath, true);
            Directory.Delete(root, true);
            Environment.SetEnvironmentVariable(installPathVariable, null);
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", null);
        }

        private static void Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Creates missing parent folders, needed for the nested exporter path under the
            // install folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static PropertyFileReader Read(string folder, string name)
        {
            return PropertyFileReader.ReadFromFile(Path.Combine(folder, name));
        }

        // The filter lists load on a worker thread.
        private static ConfigViewModel Load()
        {
            // Polling every 10 ms until neither filter list is busy keeps a test from reading
            // half-loaded lists.
            ConfigViewModel vm = new ConfigViewModel();
            while (vm.StandAloneAppFilters.IsBusy || vm.WindowsAppFilters.IsBusy)
                Thread.Sleep(10);
            return vm;
        }

        [Fact]
        public void LoadShowsTheAgentFiles()
        {
            // Only this test turns standalone monitoring on; it never saves.
            Write(agentPath, "standalone_appfilter.xml", "<config enabled=\"true\"><applications><application executable=\"App.exe_1.0\" name=\"App\" /></applications></config>");
            ConfigViewModel vm = Load();
            ConfigModel model = vm.Model;

            Assert.Equal(Key, vm.LicenseKey);
            Assert.Equal("collector.local", model.ApmConfig.ApmHost);
            Assert.Equal(8443, model.ApmConfig.ApmPort);
            // The exporter stays off with the communication mode set to Direct.
            Assert.False(model.ApmConfig.EnableExporter);
            // The stored password comes back decrypted with the license key.
            Assert.Equal("pass", model.ApmConfig.ProxyAuthPassword);
            Assert.Equal("DEBUG", model.LogConfig.LogLevel);
            Assert.False(model.ServiceConfig.CanServiceAutoStart);
            Assert.True(model.ServiceConfig.IISReset);
            Assert.Equal(4.5f, model.BgTransactionConfig.TraceThreshold);
            Assert.False(model.BgTransactionConfig.IsTrackingEnabled);
            Assert.True(model.UpdateConfig.EnableAutoUpdate);
            Assert.Equal(DayOfWeek.Friday, model.UpdateConfig.ScheduledDayOfWeek);
            Assert.Equal("Shop", model.AppFilterConfig.MonitoredAppNames["Default Web Site/shop"]);
            Assert.Equal("Shop", model.AppFilterConfig.MonitoredAppNamesNetCore["Default Web Site/shop"].MonitorName);
            Assert.True(model.WindowsAppFilterConfig.EnableWindowsService);
            Assert.Equal("Svc", vm.WindowsAppFilters.MonitoredServices["svc_svc.exe_1.0"]);
            Assert.True(vm.StandAloneAppFilters.EnableStandAloneApplication);
            // Executable keys are lower-cased on load: the file lists App.exe_1.0.
            Assert.Equal("App", vm.StandAloneAppFilters.MonitoredApplications["app.exe_1.0"]);
            // One row per IIS application (stand-in server), checked as the filter says.
            Assert.True(vm.AppFilters.Single(a => a.FullPath == "Default Web Site/shop").Monitored);
            // The root application is not in the include list, so its row is unchecked.
            Assert.False(vm.AppFilters.Single(a => a.FullPath == "Default Web Site/").Monitored);
            // The rewrite order is not fixed, so the values are sorted before comparing.
            Assert.Equal(new[] { "/cart/*=Cart", "/shop/*=Shop" }, vm.UrlRewrites.Select(r => r.UrlMatchPattern + "=" + r.UrlName).OrderBy(r => r));
        }

        [Fact]
        public void SaveWritesTheAgentFolderTheMonitorsTheExporterAndRecyclesTheChangedPool()
        {
            ConfigViewModel vm = Load();
            vm.LicenseKey = NewKey;
            vm.Model.ApmConfig.ApmHost = "collector2.local";
            vm.Model.ApmConfig.ProxyAuthPassword = "s3cret";
            vm.Model.ServiceConfig.IISReset = false;
            vm.Model.BgTransactionConfig.TraceThreshold = 6.5f;
            vm.Model.UpdateConfig.ScheduledDayOfWeek = DayOfWeek.Monday;
            // Checking the root application changes the monitoring of DefaultAppPool, which the
            // save is expected to recycle.
            vm.AppFilters.Single(a => a.FullPath == "Default Web Site/").Monitored = true;
            // The agent service's state cannot be read under Mono.
            AppFilterModel.ServiceRunning = true;

            vm.SaveAllCommand.Execute(null);

            PropertyFileReader conf = Read(agentPath, "calterio.conf");
            string licenseKey = conf.GetStringProperty("license.key");
            // The license key is stored AES-encrypted, keyed by the start time and agent id
            // written into the same file.
            Assert.Equal(NewKey, AES.Decrypt(licenseKey, conf.GetStringProperty("CALTERIO_AGENT_START_TIME"), conf.GetStringProperty("CALTERIO_AGENT_ID")));
            string password = conf.GetStringProperty("proxy.auth.password");
            // The proxy password is encrypted again under the new license key.
            Assert.Equal("s3cret", PasswordConverter.DecryptPasswordAES(password, NewKey, ""));
            Assert.Equal("collector2.local", conf.GetStringProperty("apm.host"));
            PropertyFileReader monitor = Read(monitorPath, "calterio.conf");
            // The monitor receives the same encrypted key string and the new host, and keeps its
            // own application name.
            Assert.Equal(licenseKey, monitor.GetStringProperty("license.key"));
            Assert.Equal("collector2.local", monitor.GetStringProperty("apm.host"));
            Assert.Equal("Shop", monitor.GetStringProperty("application.name"));

            Hashtable exporter = (Hashtable)JSONFormatter.Instance.ReadObjectFromFile(Path.Combine(root, "Data Exporter", "conf", "configuration.json"));
            Assert.Equal(licenseKey, exporter["license.key"]);
            Assert.Equal("collector2.local", exporter["apm.host"]);
            // The proxy URL carries the user and the password in its stored, encrypted form.
            Assert.Equal("http://user:" + password + "@proxy.local:3128", exporter["proxy.url"]);

            Assert.False(Read(agentPath, "service.conf").GetBooleanProperty("iisreset"));
            // Read from the monitor folder, to show background settings reach it too.
            Assert.Equal(6.5f, Read(monitorPath, "background_transaction.conf").GetFloatProperty("bgtransaction.trace.threshold"));
            Assert.Equal("Monday", Read(agentPath, "update.conf").GetStringProperty("scheduleddayofweek"));
            XElement iis = XElement.Load(Path.Combine(root, "iis.xml"));
            // Only the pool of the changed application gets a recycles count, here 1; ShopPool
            // gets none.
            Assert.Equal("1", iis.Elements("applicationPool").Single(p => (string)p.Attribute("name") == "DefaultAppPool").Attribute("recycles").Value);
            Assert.Null(iis.Elements("applicationPool").Single(p => (string)p.Attribute("name") == "ShopPool").Attribute("recycles"));
        }

        [Fact]
        public void SaveCreatesAMissingServiceFile()
        {
            // Dispose writes the snapshot back.
            File.Delete(Path.Combine(agentPath, "service.conf"));
            ConfigViewModel vm = Load();
            vm.Model.ServiceConfig.IISReset = true;

            vm.SaveAllCommand.Execute(null);

            // Save writes service.conf afresh when it is missing.
            Assert.True(Read(agentPath, "service.conf").GetBooleanProperty("iisreset"));
        }

        [Fact]
        public void TransactionNamesAreRewrittenHereAndInTheMonitorFolders()
        {
            ConfigViewModel vm = Load();
            // One fixture rule removed and one added, so both show in the saved file.
            vm.UrlRewrites.Remove(vm.UrlRewrites.Single(r => r.UrlMatchPattern == "/cart/*"));
            vm.UrlRewrites.Add(new UrlRewriteViewModel { UrlMatchPattern = "/api/*", UrlName = "Api" });

            vm.SaveAllCommand.Execute(null);

            foreach (string folder in new[] { agentPath, monitorPath })
            {
                string[] lines = File.ReadAllLines(Path.Combine(folder, "transaction_merge_patterns.conf"));
                Assert.Equal("# URL pattern=transaction name", lines[0]);
                // Each folder ends with the header plus exactly the two remaining rules, in any
                // order.
                Assert.Equal(new[] { "/api/*=Api", "/shop/*=Shop" }, lines.Skip(1).OrderBy(l => l));
            }
        }

        [Fact]
        public void StandaloneAndServiceFiltersSaveInTheFormsTheAgentsRead()
        {
            // Starts from a disabled services list with an old entry, and an enabled .NET Core
            // process filter.
            Write(corePath, "windowsservice_appfilter.config", "<windowsServices enable.appfilter=\"False\"><windowsService ServiceName=\"old\" ServiceDisplayName=\"Old\" MonitorName=\"Old\" /></windowsServices>");
            Write(corePath, "netcore_appfilter.config", "<processes enable.appfilter=\"True\" />");
            ConfigViewModel vm = Load();
            vm.StandAloneAppFilters.EnableStandAloneApplication = false;
            vm.StandAloneAppFilters.MonitoredApplications["web.exe_2.0"] = "Web";
            vm.WindowsAppFilters.EnableWindowsService = true;

            // Each filter's own Save is called directly, not SaveAllCommand.
            vm.StandAloneAppFilters.Save(null);
            vm.WindowsAppFilters.Save(null);

            string standaloneFile = Path.Combine(agentPath, "standalone_appfilter.xml");
            StandaloneAppConfig standalone = new StandaloneAppConfig(standaloneFile);
            // web.exe 2.0 was added and app.exe 1.0 came from the file, so neither is skipped,
            // while an unlisted executable is, even with the switch off.
            Assert.False(standalone.IsSkipApplication("web.exe", "2.0"));
            Assert.False(standalone.IsSkipApplication("app.exe", "1.0"));
            Assert.True(standalone.IsSkipApplication("other.exe", "1.0"));
            // The switch is written as a boolean's text, False.
            Assert.Equal("False", XElement.Load(standaloneFile).Attribute("enabled").Value);
            // Turning standalone monitoring off also writes False into the .NET Core process
            // filter.
            Assert.Equal("False", XElement.Load(Path.Combine(corePath, "netcore_appfilter.config")).Attribute("enable.appfilter").Value);
            // The list holds the checked services only: no service can be listed under Mono (ServiceController.GetServices).
            XElement services = XElement.Load(Path.Combine(corePath, "windowsservice_appfilter.config"));
            Assert.Equal("True", services.Attribute("enable.appfilter").Value);
            Assert.Empty(services.Elements());
        }

        [Fact]
        public void SavedSettingsAreReadBackUnderTheAgentsKeysAndThresholdsInSeconds()
        {
            ConfigViewModel vm = Load();
            ConfigModel m = vm.Model;
            // Every section gets values that differ from the fixture, so the reload comparison
            // below shows each one was saved and read back.
            m.AgentSettingsConfig.ApdexT = 1.25f;
            m.AgentSettingsConfig.HttpsProtocol = true;
            m.AgentSettingsConfig.TransactionSkipListening = "*.css";
            m.SequenceTrackConfig.STT = 4.5f;
            m.SequenceTrackConfig.IsSTEnabled = false;
            m.SequenceTrackConfig.ComponentTraceThreshold = 45;
            m.SequenceTrackConfig.CPUTimeThreshold = 70;
            m.SequenceTrackConfig.CPUTimeCaptureEnabled = true;
            m.SqlConfig.SqlTraceT = 0.25f;
            m.SqlConfig.CanCaptureSql = false;
            m.SqlConfig.TransactionTraceSqlParameterize = false;
            m.HttpParamsConfig.RecordHttpParams = true;
            m.HttpParamsConfig.IgnoreKeys = "pin";
            m.LogConfig.EnableLogs = false;
            m.LogConfig.LogDir = "/var/log/agent";
            m.LogConfig.LogLevel = "INFO";
            m.PerformanceConfig.DisableFinishSequence = true;
            m.PerformanceConfig.MetricCollectionRestInterval = 1500;
            m.PerformanceConfig.MetricCollectionThreshold = 60;
            m.PerformanceConfig.MetricStoreBucketSize = 300;
            m.PerformanceConfig.TraceCollectionRestInterval = 1600;
            m.PerformanceConfig.TraceCollectionThreshold = 70;
            m.PerformanceConfig.TransactionStoreBucketSize = 40;
            m.PerformanceConfig.TraceCollectionThresholdMin = 2;
            m.TransactionTrackingRequestInterval = 7;
            m.ApmConfig.ApmPort = 9443;
            m.ApmConfig.ProxyServerHost = "proxy2.local";
            m.ApmConfig.ProxyServerPort = 8080;
            m.ApmConfig.ProxyAuthUser = "user2";
            m.ApmConfig.ProxyAuthPassword = "pass2";
            // With the exporter on, the agent reads its communication mode as ExporterService.
            m.ApmConfig.EnableExporter = true;
            m.ApmConfig.ExporterHost = "exporter.local";
            m.ApmConfig.ExporterDataPort = 21022;
            m.ApmConfig.ExporterStatusPort = 21021;

            vm.SaveAllCommand.Execute(null);

            // The agent reads the thresholds in milliseconds...
            DotNetAgentConfig agent = new DotNetAgentConfig(Path.Combine(agentPath, "calterio.conf"));
            // ApdexT 1.25 s times 1000 gives 1250; likewise STT 4.5 gives 4500 and SqlTraceT 0.25
            // gives 250.
            Assert.Equal(1250f, agent.ApdexT);
            Assert.Equal(4500f, agent.STT);
            Assert.Equal(250f, agent.SqlTraceT);
            Assert.Equal(CommunicationMode.ExporterService, agent.AgentCommunicationMode);
            // ...and loading again shows every value as it was saved.
            ConfigModel reloaded = Load().Model;
            // Compares every public property of each section by Equals between the edited model
            // and a fresh load; the message names the section and property that differ.
            foreach (string section in new[] { "ApmConfig", "AgentSettingsConfig", "SequenceTrackConfig", "SqlConfig", "HttpParamsConfig", "LogConfig", "PerformanceConfig" })
            {
                object before = typeof(ConfigModel).GetProperty(section).GetValue(m);
                object after = typeof(ConfigModel).GetProperty(section).GetValue(reloaded);
                foreach (PropertyInfo property in before.GetType().GetProperties())
                    Assert.True(Equals(property.GetValue(before), property.GetValue(after)), section + "." + property.Name);
            }
            // This interval belongs to ConfigModel itself, outside the compared sections.
            Assert.Equal(7, reloaded.TransactionTrackingRequestInterval);
        }

        [Fact]
        public void AppFilterFilesAreReadByTheAgent()
        {
            ConfigViewModel vm = Load();
            // The root application is checked and renamed Home; the agent's filter then matches it
            // by that name.
            vm.AppFilters.Single(a => a.FullPath == "Default Web Site/").Monitored = true;
            vm.AppFilters.Single(a => a.FullPath == "Default Web Site/").CalteRioName = "Home";
            vm.WindowsAppFilters.EnableWindowsService = false;

            vm.SaveAllCommand.Execute(null);

            foreach (string folder in new[] { agentPath, monitorPath })
            {
                AppFilterConfig iis = new AppFilterConfig(Path.Combine(folder, "appfilter.conf"));
                Assert.True(iis.UseAppFilter);
                // IsSkipApplication goes by monitor name: Home and Shop are listed, Other is not.
                Assert.False(iis.IsSkipApplication("Home"));
                Assert.False(iis.IsSkipApplication("Shop"));
                Assert.True(iis.IsSkipApplication("Other"));
                WindowsAppFilterConfig services = new WindowsAppFilterConfig(Path.Combine(folder, "windows_appfilter.conf"));
                Assert.False(services.EnableWindowsService);
                // The service list from the fixture survives the save with services switched off.
                Assert.Equal("Svc", services.MonitoredServiceNames["svc_svc.exe_1.0"]);
            }
            // The .NET Core agent's list: one element per application, its path lower-cased.
            XElement core = XElement.Load(Path.Combine(corePath, "appfilter.config"));
            Assert.Equal("True", core.Attribute("enable.appfilter").Value);
            // The first element is the shop application, its path lower-cased from the IIS name.
            Assert.Equal("default web site/shop", core.Element("application").Attribute("ApplicationPath").Value);
        }

        [Fact]
        public void LicenceKeyRuleRefusesAllButLettersDigitsUnderscoreAndDot()
        {
            // The first Application made becomes Application.Current and stays, so a later run
            // reuses it.
            if (Application.Current == null) new Application();
            // The rule takes its refusal message from this resource key.
            Application.Current.Resources["AlphaNumericErrorMessage"] = "letters and digits only";
            KeyValidationRule rule = new KeyValidationRule();

            // Underscore and dot pass; dash and space are refused.
            Assert.True(rule.Validate("ab12_cd.34", CultureInfo.InvariantCulture).IsValid);
            System.Windows.Controls.ValidationResult refused = rule.Validate("ab12-cd 34", CultureInfo.InvariantCulture);
            Assert.False(refused.IsValid);
            Assert.Equal("letters and digits only", refused.ErrorContent);
            // The rule's pattern allows no character at all: an empty key passes.
            Assert.True(rule.Validate("", CultureInfo.InvariantCulture).IsValid);
        }
    }
}
