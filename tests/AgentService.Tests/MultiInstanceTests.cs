using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotNetAgent.AgentService;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.Util;
using Xunit;

namespace AgentServiceTests
{
    using Collector = AgentRun.Tests.Collector;

    /// <summary>DotNetAgentInstanceService (multimonitor=true) called as WCF calls it, against the collector stand-in.</summary>
    public class MultiInstanceTests
    {
        /// <summary>The global calterio.conf the application folders copy (the agent folder normally holds one).</summary>
        private static void GlobalConfig()
        {
            string global = AgentUtility.GetConfigPath();
            if (!File.Exists(global))
                File.WriteAllText(global, "calterio.log.level=ERROR\n");
        }

        private static DotNetAgentInstanceService Start(Collector collector)
        {
            GlobalConfig();
            var service = new DotNetAgentInstanceService();
            service.InitializeService(Service.ConfigFolder(collector.Port(), "agent.polling.interval=5"));
            return service;
        }

        /// <summary>Starts an application's manager and waits until its own connect has had the collector's answer.</summary>
        private static IAgentInstanceManager StartApp(DotNetAgentInstanceService service, string name)
        {
            Assert.True((bool)Service.Result(service.StartAgentService(Service.Agent(name)))["result"]);
            IAgentInstanceManager manager = service.AgentMap[name + "#80"];
            Service.WaitFor(() => manager.CommunicationService.CommunicationStatus != null);
            return manager;
        }

        [Fact]
        public void StartAgentServiceGivesEachApplicationItsFolderAndConfigCopy()
        {
            using (var collector = new Collector())
            using (var folder = new AgentFolder())
            {
                var service = Start(collector);
                string name = folder.App();

                IAgentInstanceManager manager = StartApp(service, name);
                StartApp(service, name);

                // The second start reuses the application's manager, which connects again.
                Assert.Equal(new[] { name + "#80" }, service.AgentMap.Keys.ToArray());
                Service.WaitFor(() => collector.Bodies("connect").Count == 2);
                // The manager names its copy with a literal '\' after the folder (on Linux a file beside the folder).
                var conf = PropertyFileReader.ReadFromFile(AgentUtility.GetDotNetAgentAppPath(name + "#80") + "\\calterio.conf");
                Assert.Equal(name, conf.GetStringProperty("application.name"));
                Assert.Equal("80", conf.GetStringProperty("agent.server.port"));
                // The application's own connects were refused (licence): it is not connected.
                Assert.False(manager.CommunicationService.IsConnectionSucessful);
            }
        }

        [Fact]
        public void ApplicationFoldersWithConfigAndInstanceIdAreTakenUpAtStart()
        {
            using (var collector = new Collector())
            using (var folder = new AgentFolder())
            {
                GlobalConfig();
                string dir = Service.ConfigFolder(collector.Port());
                string known = folder.App(), unnamed = folder.App(), noInfo = folder.App();
                foreach (var app in new[] { known, unnamed, noInfo })
                {
                    string appDir = Directory.CreateDirectory(Path.Combine(dir, app + "#80")).FullName;
                    File.WriteAllText(Path.Combine(appDir, "calterio.conf"), app == unnamed ? "" : "application.name=" + app + "\n");
                    if (app != noInfo)
                        File.WriteAllText(Path.Combine(appDir, "calterio.net.info"), "instance_id=I7\n");
                }

                var service = new DotNetAgentInstanceService();
                service.InitializeService(dir);

                Assert.Equal(new[] { known + "#80" }, service.AgentMap.Keys.ToArray());
            }
        }

        [Fact]
        public void AgentDataAndTracesGoThroughTheirApplicationToTheCollector()
        {
            using (var collector = new Collector())
            using (var folder = new AgentFolder())
            {
                var service = Start(collector);
                string shop = folder.App(), stock = folder.App();
                IAgentInstanceManager shopManager = Service.Connected(StartApp(service, shop));
                Service.Connected(StartApp(service, stock));
                string data = "[1000,2000,[[{\"ns\":\"transaction/http/shop\",\"name\":\"rt\"},[12,3,5,30]]]]";

                Assert.True((bool)Service.Result(service.SendAgentId(Service.Agent(shop, "data", data)))["result"]);
                service.SendAgentId(Service.Agent(stock, "trace", "[1000,2000,[\"stock-trace\"]]"));

                // The scheduler thread hands each application's queue to the collector on its next pass.
                Service.WaitFor(() => collector.Bodies("data").Any(b => b.Contains("transaction/http/shop")) && collector.Bodies("trace").Any());
                Assert.Contains("stock-trace", collector.Bodies("trace").Single());
                // The collector refused the licence on those sends: each application is shut down.
                Service.WaitFor(() => !shopManager.CanExecute);
            }
        }

        /// <summary>What an agent is told for the collector's last answer to its application, one code per kind of answer.</summary>
        [Theory]
        [InlineData(703, false, 703, true)]
        [InlineData(701, false, 910, true)]
        [InlineData(704, false, 704, false)]
        [InlineData(900, false, 900, false)]
        [InlineData(911, true, 911, true)]
        [InlineData(4, false, 900, false)]
        [InlineData(0, true, null, true)]
        public void EachCollectorCodeGivesTheAgentItsAnswer(int serverCode, bool result, int? responseCode, bool kept)
        {
            using (var collector = new Collector())
            using (var folder = new AgentFolder())
            {
                var service = Start(collector);
                string name = folder.App();
                StartApp(service, name).CommunicationService.UpdateStatus(Service.Status(serverCode));

                var reply = Service.Result(service.CheckConfiguration(name + "#80"));

                Assert.Equal(result, reply["result"]);
                Assert.Equal(responseCode, reply.ContainsKey("response-code") ? (int?)reply["response-code"] : null);
                Assert.Equal(kept, service.AgentMap.ContainsKey(name + "#80"));
            }
        }
    }
}
