/*
 * Checks the agent paths AgentUtility builds under the common application data folder. Also checks
 * the shutdown, instance id and managed values it reads from and writes to a key=value info file.
 * Also checks that a plain licence key is encrypted once, with its salt and IV, and then left as
 * it is.
 */
using System;
using System.IO;
using DotNetAgent.Util;
using Xunit;

namespace Util.Tests
{
    public class AgentUtilityTests
    {
        [Fact]
        public void AgentFilesLieInTheAgentFolderAndEachApplicationHasItsOwnInfoFile()
        {
            string agentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetAgent");
            // After the call the agent folder must exist on disk, as the next assertion checks.
            Assert.Equal(agentPath, AgentUtility.GetDotNetAgentPath());
            Assert.True(Directory.Exists(agentPath));
            Assert.Equal(Path.Combine(agentPath, "calterio.conf"), AgentUtility.GetConfigPath());
            // A null or empty application name gives the info file in the agent folder itself. A
            // name such as Shop adds a subfolder of that name.
            Assert.Equal(Path.Combine(agentPath, "calterio.net.info"), AgentUtility.GetInfoFilePath(null));
            Assert.Equal(AgentUtility.GetInfoFilePath(null), AgentUtility.GetInfoFilePath(string.Empty));
            Assert.Equal(Path.Combine(agentPath, "Shop", "calterio.net.info"), AgentUtility.GetInfoFilePath("Shop"));
        }

        [Fact]
        public void ShutdownIsKeptInTheInfoFileBesideTheInstanceData()
        {
            string info = Path.GetTempFileName();
            // The file starts out not shut down. ShutdownInstance then changes only that state, so
            // instance_id and instancemanaged still read back afterwards.
            File.WriteAllLines(info, new[] { "instance_id=42", "instancemanaged=False", "monitor.status=0" });
            Assert.False(AgentUtility.IsInstanceShutdown(info));
            AgentUtility.ShutdownInstance(info);
            Assert.True(AgentUtility.IsInstanceShutdown(info));
            Assert.Equal("42", AgentUtility.GetInstanceId(info));
            Assert.False(AgentUtility.IsInstanceManaged(info));
            File.Delete(info);
            // Once the file is gone, the checks fall back to defaults: not shut down, and managed
            // reported as true.
            Assert.False(AgentUtility.IsInstanceShutdown(info));
            Assert.True(AgentUtility.IsInstanceManaged(info));
        }

        [Fact]
        public void PlainLicenceKeyIsEncryptedOnceAndThenKept()
        {
            string conf = Path.GetTempFileName();
            string plain, salt, iv;
            bool needToUpdate;
            // A plain key comes back encrypted with needToUpdate true, and the salt and IV
            // returned beside it decrypt it again.
            string encrypted = AgentUtility.EncryptLicenseKey(conf, "plain-licence-key", out plain, out salt, out iv, out needToUpdate);
            Assert.True(needToUpdate);
            Assert.Equal("plain-licence-key", plain);
            Assert.Equal("plain-licence-key", AES.Decrypt(encrypted, salt, iv));

            // Writes the config the way a caller would store it: the encrypted key, with the salt
            // and IV under the two other keys.
            File.WriteAllLines(conf, new[] { "license.key=" + encrypted, "CALTERIO_AGENT_START_TIME=" + salt, "CALTERIO_AGENT_ID=" + iv });
            // Passing the stored encrypted key returns it unchanged with needToUpdate false, and
            // still yields the plain text.
            string again = AgentUtility.EncryptLicenseKey(conf, encrypted, out plain, out salt, out iv, out needToUpdate);
            Assert.False(needToUpdate);
            Assert.Equal(encrypted, again);
            Assert.Equal("plain-licence-key", plain);
            File.Delete(conf);
        }
    }
}
