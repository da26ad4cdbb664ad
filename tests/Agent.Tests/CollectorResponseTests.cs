/*
 * Checks how the HTTP and pipe protocols turn collector answers into response codes and what they
 * record along the way. xUnit builds one class instance per test, so each test gets a fresh temp
 * folder holding the configuration and the instance info file, and Dispose deletes it. The HTTP
 * tests parse JSON into the object the response manager takes and read the info file back to see
 * what was written. The pipe test passes the raw answer string instead.
 */
using System;
using System.IO;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Communication;
using DotNetAgent.Config;
using JSONAdaptor;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// How the agent reads the collector's answers to connect and to data sends.
    /// </summary>
    public class CollectorResponseTests : IDisposable
    {
        /// <summary>
        /// The HTTP protocol with its instance file in a temp folder instead of the agent folder.
        /// </summary>
        private class TempFolderProtocol : HttpCommunicationProtocol
        {
            public TempFolderProtocol(string dir) : base(new ConfigurationManager(dir))
            {
                // Redirecting the info file and replacing AgentInstanceInfo makes every write the
                // response manager does land inside the test folder, where the asserts read it
                // back.
                InfoFile = Path.Combine(dir, "calterio.net.info");
                AgentInstanceInfo = new AgentInstanceInfo(string.Empty, InfoFile);
            }

            public string InfoFile { get; private set; }
        }

        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TempFolderProtocol protocol;

        public CollectorResponseTests()
        {
            Directory.CreateDirectory(dir);
            protocol = new TempFolderProtocol(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private IResponseCode Connect(string json)
        {
            // A null answer is passed through unparsed, so the no-answer case can be tested.
            return protocol.ResponseManager.ConnectionResponse(json == null ? null : JSONFormatter.Instance.ToObject(json));
        }

        [Fact]
        public void ConnectAnswerGivesTheLicenceCodeAndKeepsTheInstanceId()
        {
            // With result true, code 700 maps to LicenseOk, and the instance id from instance-info
            // is both returned and written to the info file.
            IResponseCode ok = Connect("{\"result\":true,\"data\":{\"response-code\":700,\"instance-info\":{\"instanceid\":\"I1\"}}}");

            Assert.Equal(ResponseCodeType.LicenseOk, ok.CodeType);
            Assert.Equal("I1", ok.InstanceId);
            Assert.Contains("instance_id=I1", File.ReadAllText(protocol.InfoFile));

            Assert.Equal(ResponseCodeType.LicenseExpired, Connect("{\"result\":true,\"data\":{\"response-code\":701}}").CodeType);
            // The same 701 without result true gives Normal, so the licence code is only expected
            // to be read from a successful answer.
            Assert.Equal(ResponseCodeType.Normal, Connect("{\"data\":{\"response-code\":701}}").CodeType);
            Assert.Equal(ResponseCodeType.NotConnected, Connect(null).CodeType);
        }

        [Fact]
        public void DataAnswerWithoutCodeIsEmptyAndUnmanageIsRecorded()
        {
            protocol.AgentInstanceInfo.InstanceId = "I1";

            Assert.Equal(ResponseCodeType.Empty, protocol.ResponseManager.SendResponse(JSONFormatter.Instance.ToObject("{\"data\":{}}")).CodeType);

            // Code 910 maps to UnManageAgent, clears the managed flag and writes the status into
            // the info file.
            IResponseCode unmanaged = protocol.ResponseManager.SendResponse(JSONFormatter.Instance.ToObject("{\"data\":{\"response-code\":910}}"));
            Assert.Equal(ResponseCodeType.UnManageAgent, unmanaged.CodeType);
            Assert.False(protocol.AgentInstanceInfo.IsInstanceManaged);
            Assert.Contains("monitor.status=910", File.ReadAllText(protocol.InfoFile));
        }

        /// <summary>The agent service's answer over the pipe, as InterProcessCommunicationProtocol reads it.</summary>
        [Fact]
        public void PipeAnswerWithAFalseResultLeavesTheSharedCodeSuccessful()
        {
            var ipc = new InterProcessCommunicationProtocol(new ConfigurationManager(dir));
            ipc.Initialize("test");

            // Unlike the HTTP answers, the pipe answer is a raw string with its fields at the top
            // level rather than under data.
            IResponseCode failed = ipc.ResponseManager.SendResponse("{\"result\":false,\"response-code\":1}");

            Assert.Equal(ResponseCodeType.Normal, failed.CodeType);
            Assert.False(failed.Result);
            // The returned code says false while the shared Normal code still says true, so a
            // failed answer must not change the shared instance.
            Assert.True(ipc.ResponseManager.GetResponseCode(ResponseCodeType.Normal).Result);
        }
    }
}
