/*
 * Gathers the shared config view models at indexes 0, 1 and 2 from ViewModelLocator into one list;
 * any index not yet stored is created there.
 */
using System.Collections.Generic;

namespace DotNetAgent.SettingsUI.ViewModel
{
    class MultiConfigViewModel
    {
        public List<ConfigViewModel> MultiConfigItems { get; set; }
        public MultiConfigViewModel()
        {
            MultiConfigItems = new List<ConfigViewModel> { ViewModelLocator.GetCurrentConfigViewModel(0), ViewModelLocator.GetCurrentConfigViewModel(1), ViewModelLocator.GetCurrentConfigViewModel(2) };
        }
    }
}
