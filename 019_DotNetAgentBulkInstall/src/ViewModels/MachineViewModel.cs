namespace DotNetAgent.BulkInstall.ViewModels
{
    using DotNetAgent.BulkInstall.AppEventArgs;
    using DotNetAgent.BulkInstall.Controllers;
    using DotNetAgent.BulkInstall.Enums;
    using DotNetAgent.BulkInstall.Models;
    using DotNetAgent.BulkInstall.Utils;
    using WelreRel.DotNetAgent.Logging;
    using System;
    using System.Collections;
    using System.Collections.ObjectModel;

    /// <summary>
    /// The hosts chosen for installation; remembers whether the list changed since it was last saved.
    /// Follows the host commands through the AppController.
    /// </summary>
    public class MachineViewModel
    {
        private readonly ObservableCollection<HostViewModel> machines = new ObservableCollection<HostViewModel>();

        public MachineViewModel()
        {
            machines.CollectionChanged += (sender, e) => IsCollectionChanged = true;
            AppController.Instance.ActionChanged += OnActionChanged;
            AppController.Instance.NetworkLoaded += OnNetworkLoaded;
        }

        public ObservableCollection<HostViewModel> Machines
        {
            get { return machines; }
        }

        public bool IsCollectionChanged { get; set; }

        /// <summary>
        /// The host name typed in the window.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// The host selected in the window's list.
        /// </summary>
        public HostViewModel SelectedHost { get; set; }

        private void OnActionChanged(object sender, ActionChangeEventArgs e)
        {
            if (e.BulkAction == BulkAction.Add)
            {
                // No name typed, no host.
                if (string.IsNullOrEmpty(HostName) == false)
                {
                    machines.Add(new HostViewModel(new HostModel(HostName, string.Empty, string.Empty, InstallStatus.NotInstalled, InstallTaskStatus.Incomplete)));
                }
            }
            else if (e.BulkAction == BulkAction.Remove)
            {
                machines.Remove(SelectedHost);
            }
        }

        /// <summary>
        /// Reads the list again from the hosts saved for a later install. A missing or unreadable file leaves the list
        /// as it is.
        /// </summary>
        private void OnNetworkLoaded(object sender, EventArgs e)
        {
            try
            {
                Hashtable hosts = JSONAdaptor.JSONFormatter.Instance.ReadObjectFromFile(Utility.APMHostsPath) as Hashtable;
                if (hosts != null)
                {
                    machines.Clear();
                    foreach (DictionaryEntry host in hosts)
                    {
                        Hashtable macHashtable = (Hashtable)host.Value;
                        machines.Add(new HostViewModel(new HostModel((string)host.Key, (string)macHashtable["os"], (string)macHashtable["errormsg"],
                            InstallStatus.NotInstalled, (InstallTaskStatus)Convert.ToInt32(macHashtable["installtaskstatus"]))));
                    }
                    // The list is what was saved.
                    IsCollectionChanged = false;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }
    }
}
