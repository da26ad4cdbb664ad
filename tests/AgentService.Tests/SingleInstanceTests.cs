/*
 * Drives DotNetAgentService in process through the methods its WCF host calls, with an AgentFolder
 * that restores the agent folder's files afterwards. Each test makes the service on its own thread
 * with Service.NewSingle and initializes it from a fresh config folder aimed at a Collector's
 * port. Tests that begin past the licence check mark the service connected through reflection with
 * Service.Connected. Shutdown is observed through AgentUtility.IsInstanceShutdown on the info
 * file.
 */
using System;
using System.IO;
using System.Linq;
using DotNetAgent.AgentService;
using DotNetAgent.Util;
using Xunit;

namespace AgentServiceTests
{
    using Collector = AgentRun.Tests.Collector;

    /// <summary>DotNetAgentService (multimonitor=false) called as WCF calls it, against the collector stand-in.</summary>
    public class SingleInstanceTests
    {
        [Fact]
        public void StartAgentServiceConnectsAndTheLicenceRefusalShutsTheServiceDown()
        {
            using (var collector = new Collector())
            using (new AgentFolder())
            {
                var service = Service.NewSingle();
                service.InitializeService(Service.ConfigFolder(collector.Port()));

                // StartAgentService answers false, while the refused connect shuts the instance
                // down on another thread, hence the wait.
                var reply = Service.Result(service.StartAgentService(Service.Agent("SvcShop")));

                Assert.False((bool)reply["result"]);
                Service.WaitFor(() => AgentUtility.IsInstanceShutdown(AgentUtility.GetInfoFilePath()));
                Assert.Single(collector.Bodies("connect"));
                // The refusal's code, 701, is written to shutdown.log in the agent folder.
                Assert.Contains("Code :701", File.ReadAllText(Path.Combine(AgentUtility.GetDotNetAgentPath(), "shutdown.log")));
            }
        }

        [Fact]
        public void AgentDataIsConvertedAndSentAsDataAndTracesAreSentAsTheyCame()
        {
            using (var collector = new Collector())
            using (new AgentFolder())
            {
                var service = Service.NewSingle();
                service.InitializeService(Service.ConfigFolder(collector.Port(), "agent.polling.interval=3600"));
                var comm = Service.Connected(service);
                string data = "[1000,2000,[[{\"ns\":\"transaction/http/svcshop/cart\",\"name\":\"rt\"},[12,3,5,30]]]]";

                Assert.True((bool)Service.Result(service.SendAgentId(Service.Agent("SvcShop", "data", data)))["result"]);
                // The send is started here by calling ScheduleCommunication directly, with the
                // polling interval set to 3600.
                comm.ScheduleCommunication(service);

                Service.WaitFor(() => collector.Bodies("data").Count == 1);
                Assert.Contains("transaction/http/svcshop/cart", collector.Bodies("data")[0]);
                // The collector's answer (a licence refusal) shut the service down: nothing more is sent.
                Service.WaitFor(() => AgentUtility.IsInstanceShutdown(AgentUtility.GetInfoFilePath()));
            }
            // A second collector and AgentFolder: the first folder's Dispose has put the info file
            // back, and the new one removes it, so the earlier shutdown mark is gone.
            using (var collector = new Collector())
            using (new AgentFolder())
            {
                var service = Service.NewSingle();
                service.InitializeService(Service.ConfigFolder(collector.Port()));
                Service.Connected(service);

                service.SendAgentId(Service.Agent("SvcShop", "trace", "[1000,2000,[\"svcshop-trace\"]]"));
                // The Single assertion that follows, made without waiting, shows that this call
                // has already sent the queued trace.
                service.Send(null, null);

                Assert.Contains("svcshop-trace", collector.Bodies("trace").Single());
                Assert.Empty(collector.Bodies("data"));
            }
        }

        [Fact]
        public void CheckConfigurationAnswersTheConfigurationOnlyOnceConnected()
        {
            using (var collector = new Collector())
            using (new AgentFolder())
            {
                var service = Service.NewSingle();
                service.InitializeService(Service.ConfigFolder(collector.Port(), "apdex.threshold=0.7"));
                string agent = Guid.NewGuid().ToString();

                // Before Connected, an unknown agent id gets -1 and the empty Guid gets 900.
                Assert.Equal(-1, Service.Result(service.CheckConfiguration(agent))["response-code"]);
                Assert.Equal(900, Service.Result(service.CheckConfiguration(Guid.Empty.ToString()))["response-code"]);
                Service.Connected(service);
                var reply = Service.Result(service.CheckConfiguration(agent));

                // Once connected, the reply carries both configuration sections.
                Assert.True(reply.ContainsKey("custom_config_info"));
                Assert.True(reply.ContainsKey("agent_specific_info"));
            }
        }

        /// <summary>What the service tells an agent for each code the collector can answer, and which codes shut it down.</summary>
        [Theory]
        [InlineData(700, true, 700, false)]
        [InlineData(701, false, 701, true)]
        [InlineData(702, false, 702, true)]
        [InlineData(703, false, 703, false)]
        [InlineData(704, false, 704, true)]
        [InlineData(900, false, 910, false)]
        [InlineData(901, false, 910, false)]
        [InlineData(910, false, 910, false)]
        [InlineData(911, true, 911, false)]
        [InlineData(920, true, 920, false)]
        [InlineData(921, null, null, false)]
        [InlineData(-1, false, -1, false)]
        [InlineData(1, true, 1, false)]
        [InlineData(0, true, null, false)]
        [InlineData(4, false, 900, false)]
        [InlineData(999999, false, 999999, true)]
        public void EachCollectorCodeGivesTheAgentItsAnswer(int serverCode, bool? result, int? responseCode, bool shutsDown)
        {
            using (new AgentFolder())
            {
                var service = Service.NewSingle();
                // Port 0 stands for no collector: Connected skips the connect, and UpdateStatus
                // sets the collector's answer directly.
                service.InitializeService(Service.ConfigFolder(0));
                Service.Connected(service).UpdateStatus(Service.Status(serverCode));

                // Traced from the rows: 900 and 901 come back as 910, 4 as 900, 0 as true with no
                // response-code, 921 with neither key, and only 701, 702, 704 and 999999 shut the
                // instance down.
                var reply = Service.Result(service.CheckConfiguration(Guid.NewGuid().ToString()));

                Assert.Equal(result, reply.ContainsKey("result") ? (bool?)reply["result"] : null);
                Assert.Equal(responseCode, reply.ContainsKey("response-code") ? (int?)reply["response-code"] : null);
                Assert.Equal(shutsDown, AgentUtility.IsInstanceShutdown(AgentUtility.GetInfoFilePath()));
            }
        }
    }
}
