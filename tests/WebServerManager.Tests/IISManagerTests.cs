/*
 * Tests for IISManager and RecycleUtility that run against an XML description of sites,
 * applications, pools and worker processes, written to a temp file. xUnit builds a new instance
 * for each test, so each test gets a fresh file that the constructor writes and Dispose removes.
 * The tests either load an IISManager and query it, or call static methods that read the file
 * directly. Recycles reads the file back to count the recycles that RecycleUtility records on each
 * pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using WebServerManager;
using WebServerManager.Util;
using Xunit;

namespace WebServerManager.Tests
{
    /// <summary>
    /// Runs IISManager and RecycleUtility over the IIS stand-in, fed a temp file through IIS_STANDIN_FILE.
    /// One class, so no two tests change the variable at once.
    /// </summary>
    public class IISManagerTests : IDisposable
    {
        /// <summary>
        /// The data covers the cases the tests need: a stopped site, a stopped pool that still has
        /// a worker process, a pool with no worker process, and a net.tcp binding.
        /// </summary>
        const string Server = @"<iis>
  <site name='Default Web Site' id='1' state='Started'>
    <binding protocol='http' bindingInformation='*:80:' />
    <binding protocol='net.tcp' bindingInformation='808:*' />
    <application path='/' applicationPool='DefaultAppPool' />
    <application path='/Shop' applicationPool='ShopPool' />
    <application path='/Old' applicationPool='OldPool' />
  </site>
  <site name='Intranet' id='2' state='Stopped'>
    <application path='/' applicationPool='OldPool' />
  </site>
  <applicationPool name='DefaultAppPool' />
  <applicationPool name='ShopPool' enable32BitAppOnWin64='true' idleTimeout='00:05:00' />
  <applicationPool name='OldPool' state='Stopped' />
  <applicationPool name='IdlePool' />
  <workerProcess processId='100' appPoolName='DefaultAppPool'><applicationDomain id='/LM/W3SVC/1/ROOT' /></workerProcess>
  <workerProcess processId='200' appPoolName='ShopPool'><applicationDomain id='/LM/W3SVC/1/ROOT/Shop' /></workerProcess>
  <workerProcess processId='300' appPoolName='OldPool' />
</iis>";

        /// <summary>
        /// The GUID name gives each test instance its own file.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public IISManagerTests()
        {
            File.WriteAllText(file, Server.Replace('\'', '"'));
            // This is set before any manager or utility call, because the tests expect them to
            // find the file through this variable.
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", null);
            File.Delete(file);
        }

        /// <summary>
        /// The file is reloaded on every call, so the count includes writes made after setup. A
        /// pool with no recycles attribute counts as 0.
        /// </summary>
        int Recycles(string pool)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            var attribute = doc.SelectSingleNode("/iis/applicationPool[@name='" + pool + "']/@recycles");
            return attribute == null ? 0 : int.Parse(attribute.Value);
        }

        [Fact]
        public void LoadIISReadsSitesApplicationsPoolsAndWorkerProcesses()
        {
            using (var manager = new IISManager())
            {
                // Nothing is loaded before LoadIIS, so even this query returns an empty list.
                Assert.Empty(manager.GetApplications(true));
                manager.LoadIIS();
                // The lookup ignores case, but FullPath keeps the case from the file.
                var shop = manager.GetApplication("default web site/shop");
                Assert.Equal("Default Web Site/Shop", shop.FullPath);
                Assert.Equal("/LM/W3SVC/1/ROOT/Shop", shop.AppDomainId);
                // The idleTimeout of 00:05:00 becomes 5, so the value is in minutes.
                Assert.Equal(5, manager.GetAppPool("shoppool").IdleTimeout);
                Assert.True(manager.GetAppPool(shop.ApplicationPool).Is32Bit);
                var site = manager.GetSite("Default Web Site");
                var bindings = new List<Interface.IBinding>(site.Bindings);
                Assert.Equal(80, bindings[0].Port);
                // The net.tcp information "808:*" has no port in the "*:80:" form, and the test
                // expects 0 for it.
                Assert.Equal(0, bindings[1].Port);
                // The stopped Intranet site reports state 3.
                Assert.Equal(3, manager.GetSite("intranet").State);
                // The worker process is found through the application's pool: ShopPool maps to
                // process 200.
                Assert.Equal(200, manager.GetWorkerProcess("Default Web Site/Shop").ProcessId);
                // Only applications whose app domain is in process 200 are returned.
                Assert.Equal(new[] { "/Shop" }, manager.GetApplications(200).ConvertAll(a => a.Path));
                Assert.Equal(new[] { "/Shop" }, manager.GetApplications(true).ConvertAll(a => a.Path));
            }
        }

        [Fact]
        public void AppFiltersLoadOnlyTheNamedApplicationsAndTheirPools()
        {
            using (var manager = new IISManager())
            {
                // The filter loads only the named application and its pool, so DefaultAppPool and
                // OldPool are left out.
                manager.LoadIIS(new List<string> { "default web site/shop" });
                Assert.Equal(new[] { "Default Web Site/Shop" }, manager.GetApplications().ConvertAll(a => a.FullPath));
                Assert.Equal(new[] { "ShopPool" }, new List<Interface.IApplicationPool>(manager.ApplicationPools).ConvertAll(p => p.Name));

                // A filter matches in any case, and a filtered load reports its success.
                Assert.True(manager.LoadSites(new List<string> { "Default Web Site/Shop" }));
                Assert.Equal(new[] { "Default Web Site/Shop" }, manager.GetApplications().ConvertAll(a => a.FullPath));
                Assert.True(manager.LoadApplicationPools(new List<string> { "shoppool" }));
            }
        }

        [Fact]
        public void SiteAndPoolActivityFollowsTheirStates()
        {
            // Activity is judged by the site part of the path: "Intranet/" is stopped, so it is
            // inactive.
            Assert.True(IISManager.IsSiteActive("default web site/Shop"));
            Assert.False(IISManager.IsSiteActive("Intranet/"));
            Assert.True(IISManager.IsApplicationPoolActive("Default Web Site/Shop"));
            // /Old uses OldPool, which is stopped.
            Assert.False(IISManager.IsApplicationPoolActive("Default Web Site/Old"));
            // A path of no site counts as active.
            Assert.True(IISManager.IsSiteActive("Nowhere/app"));
        }

        [Fact]
        public void RecycleAllAppPoolsRecyclesStartedPoolsWithWorkerProcesses()
        {
            // DefaultAppPool and ShopPool are started and have worker processes. OldPool is
            // stopped, and IdlePool has no process.
            RecycleUtility.RecycleAllAppPools();
            Assert.Equal(1, Recycles("DefaultAppPool"));
            Assert.Equal(1, Recycles("ShopPool"));
            Assert.Equal(0, Recycles("OldPool"));
            Assert.Equal(0, Recycles("IdlePool"));
        }

        [Fact]
        public void RecycleBySitesPicksThePoolsOfListedAppsOrTheOthers()
        {
            var listed = new List<string> { "default web site/shop" };
            // With false, only the pools of the listed applications are recycled, and the call
            // returns how many there were.
            Assert.Equal(1, RecycleUtility.RecycleAppPools(listed, false));
            Assert.Equal(1, Recycles("ShopPool"));
            Assert.Equal(0, Recycles("DefaultAppPool"));

            // With true, the other pools are recycled instead: DefaultAppPool reaches 1, and
            // ShopPool stays at 1.
            RecycleUtility.RecycleAppPools(listed, true);
            Assert.Equal(1, Recycles("ShopPool"));
            Assert.Equal(1, Recycles("DefaultAppPool"));
        }
    }
}
