namespace DotNetAgent.BulkInstall.ViewModels
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The hosts chosen for installation; remembers whether the list changed since it was last saved.
    /// </summary>
    public class MachineViewModel
    {
        private readonly ObservableCollection<HostViewModel> machines = new ObservableCollection<HostViewModel>();

        public MachineViewModel()
        {
            machines.CollectionChanged += (sender, e) => IsCollectionChanged = true;
        }

        public ObservableCollection<HostViewModel> Machines
        {
            get { return machines; }
        }

        public bool IsCollectionChanged { get; set; }
    }
}
