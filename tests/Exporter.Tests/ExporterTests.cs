/*
 * Tests in the shared "agent" collection that run against one ExporterAgent fixture: what the
 * agent sent to the exporter's status channel at start-up, how ResponseManager.ConnectionResponse
 * turns an answer table into a response code, and how TcpExporter.Send and TraceProcessorService
 * carry data and the connect. The fixture's DataExporter appends every received line to its
 * StatusLines and DataLines lists, which grow across all tests, so each test counts the lines
 * before it sends and looks only past that count. Tests that need another port or channel set an
 * environment variable, build a fresh ConfigurationManager, and reset the variable in a finally
 * block so the fixture's agent keeps its own settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DotNetAgent.AllTraces;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Communication;
using DotNetAgent.Config;
using DotNetAgent.Util;
using Xunit;
using static AgentRun.Tests.Run;
using static Exporter.Tests.ExporterAgent;

namespace Exporter.Tests
{
    /// <summary>
    /// xUnit creates the ExporterAgent once for the whole collection and does not run tests of one
    /// collection in parallel, so the shared line lists and environment are changed by one test at
    /// a time.
    /// </summary>
    [Collection("agent")]
    public class ExporterTests
    {
        private readonly ExporterAgent fixture;

        public ExporterTests(ExporterAgent fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AtStartTheAgentSendsItsConnectInfoToTheExporterIsRefusedAndDoesNotStart()
        {
            // The fixture waits for the connect answer before any test runs, so the connect_info
            // line is already recorded; First would throw if it were not.
            string line = Received(fixture.Exporter.StatusLines).First(l => l.Contains("\"connect_info\""));
            var sent = (Dictionary<string, object>)Json.DeserializeObject(line);

            Assert.Equal("ExporterTests", Get<string>(sent, "connect_info", "agent_info", "application.name"));
            Assert.Contains("environment", Get<Dictionary<string, object>>(sent, "connect_info").Keys);
            Assert.Equal(string.Empty, Get<string>(sent, "misc_info", "txn.name"));
            Assert.Contains("license.key", Get<Dictionary<string, object>>(sent, "misc_info").Keys);
            // The fixture builds its DataExporter with 701, which the theory below maps to
            // LicenseExpired; that answer is why the agent is neither enabled nor started.
            Assert.Equal(ResponseCodeType.LicenseExpired, fixture.ConnectAnswer);
            Assert.False(fixture.EnabledAfterConnect);
            Assert.False(fixture.StartedAfterConnect);
            // The saved connect_info.json holds exactly the line that went out on the status
            // channel.
            Assert.Equal(line, fixture.ConnectInfoFile);
        }

        /// <summary>
        /// Each row maps one instance.status number to its code; the null row leaves the key out,
        /// which gives Empty.
        /// </summary>
        [Theory]
        [InlineData(700, ResponseCodeType.LicenseOk)]
        [InlineData(701, ResponseCodeType.LicenseExpired)]
        [InlineData(702, ResponseCodeType.LicenseInstancesExceeded)]
        [InlineData(703, ResponseCodeType.InstanceAddFailed)]
        [InlineData(704, ResponseCodeType.InsufficientCredits)]
        [InlineData(900, ResponseCodeType.AgentDelete)]
        [InlineData(901, ResponseCodeType.AgentInvalid)]
        [InlineData(910, ResponseCodeType.UnManageAgent)]
        [InlineData(911, ResponseCodeType.ManageAgent)]
        [InlineData(920, ResponseCodeType.ConfigUpdated)]
        [InlineData(921, ResponseCodeType.LicenseKeyChanged)]
        [InlineData(999999, ResponseCodeType.AgentShutdown)]
        [InlineData(null, ResponseCodeType.Empty)]
        public void EachInstanceStatusOfTheExporterAnswerGivesItsResponse(int? status, ResponseCodeType expected)
        {
            var answer = new Hashtable();
            // A null status means the key is not added at all, rather than stored with a null
            // value.
            if (status != null)
                answer["instance.status"] = status;
            Assert.Equal(expected, fixture.Communication.CommProtocol.ResponseManager.ConnectionResponse(answer).CodeType);
        }

        [Fact]
        public void NoExporterAnswerIsNotConnectedAndAnAnswerCarriesTheInstanceAndNormalisedName()
        {
            var manager = fixture.Communication.CommProtocol.ResponseManager;
            // A null answer, as when nothing was read, gives NotConnected, unlike an answer table
            // without instance.status, which gives Empty.
            Assert.Equal(ResponseCodeType.NotConnected, manager.ConnectionResponse(null).CodeType);

            // The same call copies instance.id, app.id and normalised.txn.name into the response
            // code alongside the status.
            var code = manager.ConnectionResponse(new Hashtable
            {
                { "instance.status", 920 }, { "instance.id", "I9" }, { "app.id", "A9" }, { "normalised.txn.name", "Orders/*" }
            });
            Assert.Equal("I9", code.InstanceId);
            Assert.Equal("A9", code.AppId);
            Assert.Equal("Orders/*", code.NormalizedTransactionName);
        }

        [Fact]
        public void DataGoesToTheDataPortAsOneBase64LineEachInOrderWithNonAsciiKept()
        {
            IAgentConfig config = fixture.Agent.ConfigManager.GetCurrentConfig<IAgentConfig>();
            // DataLines holds lines from earlier tests too, so only the lines after this count are
            // checked.
            int before = Received(fixture.Exporter.DataLines).Length;
            bool socketError;
            // The first payload holds a raw CR LF inside a JSON string and the second holds é; the
            // decoded lines below equal the sent text, so the CR LF did not split the record and
            // the non-ASCII character survived.
            TcpExporter.Send(config, false, "{\"apm\":{\"n\":\"first\r\nline\"}}", true, false, out socketError);
            TcpExporter.Send(config, false, "{\"apm\":{\"n\":\"caf\u00e9\"}}", true, false, out socketError);

            WaitFor(() => Received(fixture.Exporter.DataLines).Length >= before + 2);
            string[] lines = Received(fixture.Exporter.DataLines).Skip(before).ToArray();
            Assert.Equal("{\"apm\":{\"n\":\"first\r\nline\"}}", lines[0]);
            Assert.Equal("{\"apm\":{\"n\":\"caf\u00e9\"}}", lines[1]);
        }

        /// <summary>An answer that reaches the agent in two segments is read to its end of line.</summary>
        [Fact]
        public void AnAnswerInTwoSegmentsIsReadWhole()
        {
            // Port 0 lets the system pick a free loopback port for this one-off listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The thread answers the connect: it reads the one request line, then writes the
            // answer in two parts 300 ms apart, so an early read sees only {"instance.status":
            // without the rest.
            var exporter = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    new StreamReader(stream).ReadLine();
                    foreach (string part in new[] { "{\"instance.status\":", "701}\r\n" })
                    {
                        // part.Length is used as the byte count, which holds because both parts
                        // are ASCII.
                        stream.Write(Encoding.ASCII.GetBytes(part), 0, part.Length);
                        Thread.Sleep(300);
                    }
                }
            });
            exporter.Start();
            ConfigurationManager configManager;
            try
            {
                // The new ConfigurationManager takes the listener's port from the environment; the
                // variable is put back in finally so later configurations use the fixture's status
                // port again.
                Environment.SetEnvironmentVariable("APM_EXPORTER_STATUS_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                configManager = new ConfigurationManager(fixture.Agent.ConfigManager.ConfigDirPath);
            }
            finally
            {
                Environment.SetEnvironmentVariable("APM_EXPORTER_STATUS_PORT", fixture.Exporter.StatusPort.ToString());
            }
            bool socketError;
            object answer = TcpExporter.Send(configManager.GetCurrentConfig<IAgentConfig>(), true, "{\"connect_info\":{}}", false, true, out socketError);
            // Join waits until both parts are written before the listener is stopped.
            exporter.Join();
            listener.Stop();

            // Only the joined answer {"instance.status":701} gives LicenseExpired, so this proves
            // the second segment was read.
            Assert.Equal(ResponseCodeType.LicenseExpired, fixture.Communication.CommProtocol.ResponseManager.ConnectionResponse(answer).CodeType);
        }

        /// <summary>
        /// The connect and a data line over the other channel types (APM_EXPORTER_CHANNEL_TYPE): named pipes (served on
        /// Mono through System.IO.Pipes) and Grpc, which the code sends over its direct TCP connection.
        /// </summary>
        [Theory]
        [InlineData("NamedPipe")]
        [InlineData("Grpc")]
        public void TheOtherChannelTypesCarryTheConnectAndTheData(string channel)
        {
            ConfigurationManager configManager;
            try
            {
                Environment.SetEnvironmentVariable("APM_EXPORTER_CHANNEL_TYPE", channel);
                configManager = new ConfigurationManager(fixture.Agent.ConfigManager.ConfigDirPath);
                // The assertion shows the channel name from the environment was parsed into
                // ExporterChannelType.
                Assert.Equal(channel, configManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.ExporterChannelType.ToString());
            }
            finally
            {
                // Clearing the variable returns later configurations to the default channel.
                Environment.SetEnvironmentVariable("APM_EXPORTER_CHANNEL_TYPE", null);
            }
            int statusBefore = Received(fixture.Exporter.StatusLines).Length;
            int dataBefore = Received(fixture.Exporter.DataLines).Length;

            // The connect goes over the chosen channel to the fixture's DataExporter, which also
            // serves the named pipes started in the fixture.
            object answer = new TraceProcessorService(configManager).ConnectToExporter(fixture.Communication.CommProtocol, null);
            bool socketError;
            TcpExporter.Send(configManager.GetCurrentConfig<IAgentConfig>(), false, "{\"apm\":{\"channel\":\"" + channel + "\"}}", true, false, out socketError);

            Assert.Equal(ResponseCodeType.LicenseExpired, fixture.Communication.CommProtocol.ResponseManager.ConnectionResponse(answer).CodeType);
            Assert.Contains(Received(fixture.Exporter.StatusLines).Skip(statusBefore), l => l.Contains("\"connect_info\""));
            // WaitForData skips the lines that were there before and waits for the one whose text
            // names this channel.
            Assert.Equal(channel, Get<string>(fixture.WaitForData(dataBefore, channel), "apm", "channel"));
        }
    }
}
