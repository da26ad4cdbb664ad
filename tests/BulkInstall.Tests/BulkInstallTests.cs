using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BulkInstall.Commands;
using DotNetAgent.BulkInstall.Controllers;
using DotNetAgent.BulkInstall.Enums;
using DotNetAgent.BulkInstall.Models;
using DotNetAgent.BulkInstall.Utils;
using DotNetAgent.BulkInstall.ViewModels;
using JSONAdaptor;
using Xunit;

namespace BulkInstall.Tests
{
    // The bulk installer's files live in the agent home (ProgramData\DotNetAgent; /usr/share/DotNetAgent under Mono).
    public class BulkInstallTests
    {
        [Fact]
        public void InstallLaterSavesTheChangedHostListAsIncomplete()
        {
            var machines = new MachineViewModel();
            machines.Machines.Add(new HostViewModel(new HostModel("web01", "Windows Server 2019", "queued", InstallStatus.NotInstalled, InstallTaskStatus.Incomplete)));
            machines.Machines.Add(new HostViewModel(new HostModel("web02", "Windows Server 2022", "", InstallStatus.NotInstalled, InstallTaskStatus.Incomplete)));

            new InstallLaterCommand().Execute(machines);

            var hosts = (Hashtable)JSONFormatter.Instance.ReadObjectFromFile(Utility.APMHostsPath);
            var web01 = (Hashtable)hosts["web01"];
            Assert.Equal(2, hosts.Count);
            Assert.Equal("Windows Server 2019", web01["os"]);
            Assert.Equal("queued", web01["errormsg"]);
            Assert.Equal((int)InstallTaskStatus.Incomplete, Convert.ToInt32(web01["installtaskstatus"]));
            Assert.False(machines.IsCollectionChanged);

            // An unchanged list is not written again.
            File.Delete(Utility.APMHostsPath);
            new InstallLaterCommand().Execute(machines);
            Assert.False(File.Exists(Utility.APMHostsPath));
        }

        [Fact]
        public void HostCommandsReachTheControllersSubscribers()
        {
            var actions = new List<BulkAction>();
            int networkLoads = 0;
            AppController.Instance.ActionChanged += (s, e) => actions.Add(e.BulkAction);
            AppController.Instance.NetworkLoaded += (s, e) => networkLoads++;

            new HostAddCommand().Execute(null);
            new HostRemoveCommand().Execute(null);
            new RefreshCommand().Execute(null);

            Assert.Equal(new[] { BulkAction.Add, BulkAction.Remove }, actions.ToArray());
            Assert.Equal(1, networkLoads);
        }

        [Fact]
        public void AgentConfigDefaultsToTheExistingConfigFiles()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Utility.CalteRioConfPath));
            if (!File.Exists(Utility.CalteRioConfPath))
            {
                File.WriteAllText(Utility.CalteRioConfPath, "license.key=\n");
            }

            var model = new InstallConfigViewModel().InstallConfig.AgentConfigModel;

            Assert.True(model.UseCurrentLicenseKeyChecked);
            Assert.True(model.IsApmConfigFilePresent);
            Assert.Equal(Utility.CalteRioConfPath, model.ApmConfigFilePath);
            Assert.Equal(File.Exists(Utility.AppFiltersConfPath), model.IsAppFilterFilePresent);
        }
    }
}
