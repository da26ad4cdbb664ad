/*
 * Drives the performance monitor services against real counters of the machine, with metrics
 * configs written into a temp folder per test. A test either gets a service from
 * PerfMonServiceFactory by name or builds PerformanceMonitorService. It then calls Start with a
 * config path, then RecordData to read the counters, and checks the stored values through Export,
 * parsed back from JSON, or through QueryData. The IIS test points the IIS service at its own
 * server file through IIS_STANDIN_FILE, which Dispose clears.
 */
using System;
using System.Collections;
using System.IO;
using JSONAdaptor;
using PerfMonitor.Services;
using PerfMonitor.Services.IIS;
using Xunit;

namespace PerfMonitor.Tests
{
    /// <summary>
    /// Runs the monitor services on real counters of this machine (Mono serves machine "."), with
    /// metrics configs written to a temp folder. One class: the config parser keeps static state.
    /// </summary>
    public class PerformanceMonitorServiceTests : IDisposable
    {
        /// <summary>
        /// One category without instances holding a single counter; tests use it as written or edit
        /// it by string Replace to drop an attribute or add a counter.
        /// </summary>
        const string Memory = "<Category Name='Mono Memory' DisplayName='Mem' HasInstances='false'>"
            + "<Counter Name='Total Physical Memory' DisplayName='MB' Factor='1048576' Type='long' /></Category>";

        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets a fresh folder,
        /// created by the constructor and removed with its contents by Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public PerformanceMonitorServiceTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", null);
            Directory.Delete(dir, true);
        }

        string Config(string categories)
        {
            string file = Path.Combine(dir, "MetricsConfig.xml");
            // Each config is a Metrics root named Test on host '.', with one group Memory around
            // the given categories; quotes are swapped so fragments can be written inline. The
            // file name is fixed, so a second call overwrites the first.
            File.WriteAllText(file, ("<Metrics Name='Test' Host='.'><Group Name='Memory'>" + categories + "</Group></Metrics>").Replace('\'', '"'));
            return file;
        }

        static Hashtable Exported(IPerformanceMonitorService service, string root)
        {
            // Export gives JSON text; the parsed Hashtable is keyed by the Metrics name, so the
            // root is Test here and Server for the shipped config.
            return (Hashtable)((Hashtable)JSONFormatter.Instance.ToObject(service.Export()))[root];
        }

        [Fact]
        public void ShippedConfigCollectsProcessorTimeAndExportsJson()
        {
            IPerformanceMonitorService service = PerfMonServiceFactory.GetService("PerfMon");
            Assert.True(service.Start());
            Assert.True(service.RecordData());
            Hashtable root = Exported(service, "Server");
            Assert.Equal("", root["ErrCode"]);
            // Export nests group, instance, category and counter, while QueryData takes instance,
            // group, category and counter in that order.
            var cpu = (Hashtable)((Hashtable)((Hashtable)root["System"])["_Total"])["CPU"];
            // An empty ErrCode means every counter was read (a failed read logs an error and gives -1).
            Assert.Equal(Convert.ToDouble(cpu["Busy"]), service.QueryData("_Total", "System", "CPU", "Busy"));
            Assert.True(service.Stop());
        }

        [Fact]
        public void UnknownCategoriesAndCountersAreReportedWhileTheRestIsCollected()
        {
            var service = new PerformanceMonitorService();
            // The first category does not exist and the second gains an unknown counter ahead of
            // the real one; Start still succeeds.
            Assert.True(service.Start(Config("<Category Name='No Such Category' HasInstances='false'><Counter Name='x' /></Category>"
                + Memory.Replace("<Counter ", "<Counter Name='No Such Counter' /><Counter "))));
            service.RecordData();
            var errors = (string)Exported(service, "Test")["ErrCode"];
            Assert.Contains("-201;", errors);
            Assert.Contains("-101;", errors);
            // The valid counter is still read; a category without instances is queried under the
            // instance Total.
            Assert.True(service.QueryData("Total", "Memory", "Mem", "MB") > 0);

            var missing = new PerformanceMonitorService();
            // The result of Start on a missing file is not checked; RecordData then reports
            // failure.
            missing.Start(Path.Combine(dir, "none.xml"));
            Assert.False(missing.RecordData());
        }

        [Fact]
        public void CategoryWithoutHasInstancesOrAnInfoFileKeyOfNoGroupIsCollected()
        {
            var service = new PerformanceMonitorService();
            Assert.True(service.Start(Config(Memory.Replace(" HasInstances='false'", ""))));
            service.RecordData();
            Assert.True(service.QueryData("Total", "Memory", "Mem", "MB") > 0);

            string info = Path.Combine(dir, "info.json");
            // UTF-16 JSON whose only key, Other, names no group of the config.
            File.WriteAllText(info, "{\"Other\":1}", System.Text.Encoding.Unicode);
            string file = Config(Memory);
            File.WriteAllText(file, File.ReadAllText(file).Replace("Host=", "InfoFile=\"" + info + "\" Host="));
            var withInfo = new PerformanceMonitorService();
            withInfo.Start(file);
            withInfo.RecordData();
            Assert.True(withInfo.QueryData("Total", "Memory", "Mem", "MB") > 0);
        }

        [Fact]
        public void RecordedValuesAddUpUntilReset()
        {
            var service = new PerformanceMonitorService();
            service.Start(Config(Memory));
            service.RecordData();
            double once = service.QueryData("Total", "Memory", "Mem", "MB");
            service.RecordData();
            // Each RecordData adds the read value to the stored one, so two reads give twice one
            // read; this relies on total physical memory staying the same.
            Assert.Equal(2 * once, service.QueryData("Total", "Memory", "Mem", "MB"));
            service.ResetData();
            Assert.Equal(0, service.QueryData("Total", "Memory", "Mem", "MB"));
            service.RecordData();
            Assert.Equal(once, service.QueryData("Total", "Memory", "Mem", "MB"));
        }

        [Fact]
        public void IISServiceReportsTheSitesAndPoolsOfTheServer()
        {
            string server = Path.Combine(dir, "iis.xml");
            // One site with an http binding and a root application on DefaultAppPool, and one
            // worker process, id 100, for that pool.
            File.WriteAllText(server, ("<iis><site name='Default Web Site' id='1'><binding protocol='http' bindingInformation='*:80:' />"
                + "<application path='/' applicationPool='DefaultAppPool' /></site><applicationPool name='DefaultAppPool' />"
                + "<workerProcess processId='100' appPoolName='DefaultAppPool' /></iis>").Replace('\'', '"'));
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", server);

            var service = Assert.IsType<IISMonitorService>(PerfMonServiceFactory.GetService("IIS"));
            Assert.True(service.Start(Config(Memory)));
            // Applications are named by site name plus application path, here the root '/'.
            Assert.True(service.RecordData("Default Web Site/"));
            Hashtable root = Exported(service, "Test");
            // Bindings sit under B as protocol, dash and binding information, each ended by ';'.
            Assert.Equal("http-*:80:;", ((Hashtable)((Hashtable)root["Sites"])["Default Web Site"])["B"]);
            var pool = (Hashtable)((Hashtable)root["ApplicationPools"])["DefaultAppPool"];
            Assert.Equal(100, Convert.ToInt32(((IList)pool["PIDs"])[0]));
            Assert.Equal("DefaultAppPool", service.GetAppPool("Default Web Site/").Name);
        }
    }
}
