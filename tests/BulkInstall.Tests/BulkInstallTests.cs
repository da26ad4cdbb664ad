/*
 * Tests the bulk installer's host-list commands and its config view model against the real
 * saved-hosts file at Utility.APMHostsPath. The constructor keeps the file's text and deletes the
 * file, and Dispose puts it back, so each test starts with no saved hosts. The commands are run
 * with null or with a view model. Each test creates the MachineViewModel just before running the
 * commands that act on it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using DotNetAgent.BulkInstall.Commands;
using DotNetAgent.BulkInstall.Enums;
using DotNetAgent.BulkInstall.Utils;
using DotNetAgent.BulkInstall.ViewModels;
using JSONAdaptor;
using Xunit;

namespace BulkInstall.Tests
{
    // The bulk installer's files live in the agent home (ProgramData\DotNetAgent; /usr/share/DotNetAgent under Mono); each test
    // puts back what it changes there. The window's buttons run these commands on Program's MachineViewModel and
    // InstallConfigViewModel.
    public class BulkInstallTests : IDisposable
    {
        private readonly string savedHosts;

        public BulkInstallTests()
        {
            // The agent-home folder may be missing on a fresh machine. Creating it lets the tests
            // and Dispose write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Utility.APMHostsPath));
            // null records that no file existed, so Dispose then leaves none behind.
            savedHosts = File.Exists(Utility.APMHostsPath) ? File.ReadAllText(Utility.APMHostsPath) : null;
            File.Delete(Utility.APMHostsPath);
        }

        public void Dispose()
        {
            File.Delete(Utility.APMHostsPath);
            if (savedHosts != null)
            {
                File.WriteAllText(Utility.APMHostsPath, savedHosts);
            }
        }

        /// <summary>
        /// Types each name into HostName and runs the add command with no argument, as the window's
        /// button would. The command adds to the model created here.
        /// </summary>
        private static MachineViewModel AddHosts(params string[] hostNames)
        {
            var machines = new MachineViewModel();
            foreach (string hostName in hostNames)
            {
                machines.HostName = hostName;
                new HostAddCommand().Execute(null);
            }
            return machines;
        }

        private static string[] Names(MachineViewModel machines)
        {
            return machines.Machines.Select(m => m.MachineName).ToArray();
        }

        [Fact]
        public void AddListsTheTypedHostsAndRemoveTakesTheSelectedOneOut()
        {
            // The empty name is not added, so only two hosts are listed.
            var machines = AddHosts("web01", "", "web02");
            Assert.Equal(new[] { "web01", "web02" }, Names(machines));

            // Remove takes out the SelectedHost, which here is the first entry.
            machines.SelectedHost = machines.Machines[0];
            new HostRemoveCommand().Execute(null);
            Assert.Equal(new[] { "web02" }, Names(machines));
        }

        [Fact]
        public void InstallLaterSavesTheListedHostsAndRefreshBringsThemBack()
        {
            var machines = AddHosts("web01", "web02");

            // Writes each listed host as a JSON entry keyed by host name, with installtaskstatus
            // Incomplete, and then clears IsCollectionChanged.
            new InstallLaterCommand().Execute(machines);

            var hosts = (Hashtable)JSONFormatter.Instance.ReadObjectFromFile(Utility.APMHostsPath);
            Assert.Equal(new[] { "web01", "web02" }, hosts.Keys.Cast<string>().OrderBy(n => n).ToArray());
            Assert.Equal((int)InstallTaskStatus.Incomplete, Convert.ToInt32(((Hashtable)hosts["web01"])["installtaskstatus"]));
            Assert.False(machines.IsCollectionChanged);

            // An unchanged list is not written again.
            File.Delete(Utility.APMHostsPath);
            // IsCollectionChanged is false, so the command skips the write and the deleted file
            // stays absent.
            new InstallLaterCommand().Execute(machines);
            Assert.False(File.Exists(Utility.APMHostsPath));

            // A new model holding app01 counts as changed, so it is written, replacing the earlier
            // hosts.
            new InstallLaterCommand().Execute(AddHosts("app01"));
            var reopened = new MachineViewModel();
            // Refresh loads the saved file into the newest model. OS comes back empty because
            // nothing set it, and the loaded list counts as unchanged.
            new RefreshCommand().Execute(null);
            Assert.Equal(new[] { "app01" }, Names(reopened));
            Assert.Equal(string.Empty, reopened.Machines[0].OS);
            Assert.False(reopened.IsCollectionChanged);
        }

        [Fact]
        public void RefreshWithoutReadableSavedHostsKeepsTheList()
        {
            var machines = AddHosts("web01");

            // With no file, or with the truncated JSON written next, refresh leaves the list in
            // memory as it was instead of clearing it.
            new RefreshCommand().Execute(null);
            Assert.Equal(new[] { "web01" }, Names(machines));

            File.WriteAllText(Utility.APMHostsPath, "{\"web02\": ");
            new RefreshCommand().Execute(null);
            Assert.Equal(new[] { "web01" }, Names(machines));
        }

        [Fact]
        public void AgentConfigDefaultsToTheExistingConfigFiles()
        {
            // A placeholder config with an empty license key is written only when none exists. The
            // finally block deletes it only in that case, so an existing config is never changed.
            bool created = !File.Exists(Utility.CalteRioConfPath);
            if (created)
            {
                File.WriteAllText(Utility.CalteRioConfPath, "license.key=\n");
            }
            try
            {
                var model = new InstallConfigViewModel().InstallConfig.AgentConfigModel;

                Assert.True(model.UseCurrentLicenseKeyChecked);
                Assert.True(model.IsApmConfigFilePresent);
                Assert.Equal(Utility.CalteRioConfPath, model.ApmConfigFilePath);
                // The app-filters file is optional, so its flag is checked against whether the
                // file exists rather than against a fixed value.
                Assert.Equal(File.Exists(Utility.AppFiltersConfPath), model.IsAppFilterFilePresent);
            }
            finally
            {
                if (created)
                {
                    File.Delete(Utility.CalteRioConfPath);
                }
            }
        }
    }
}
