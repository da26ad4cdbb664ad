/*
 * Keeps the picked entries in an ObservableCollection, so a bound view sees every add, remove and
 * clear as it happens; AddSnk writes a strong-name key onto the picked entries of one assembly.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Common;
using DotNetAgent.CecilInstrumentation.Models;

namespace DotNetAgent.Api.Manager.ViewModels
{
    /// <summary>
    /// The methods picked in the saved list (one single-method AssemblyModel each), which the
    /// selection view can remove from the list or give a component.
    /// </summary>
    public class SelectionViewModel : NotifyPropertyBase
    {
        public SelectionViewModel()
        {
            AssemblyModels = new ObservableCollection<AssemblyModel>();
            ApiRemoveCommand = new ApiRemoveCommand();
        }

        public ObservableCollection<AssemblyModel> AssemblyModels { get; private set; }

        public ApiRemoveCommand ApiRemoveCommand { get; private set; }

        public void AddAssembly(AssemblyModel assemblyModel)
        {
            AssemblyModels.Add(assemblyModel);
        }

        public void RemoveAssembly(AssemblyModel assemblyModel)
        {
            // Removes the first entry equal to the given model; a model not in the list leaves it
            // unchanged.
            AssemblyModels.Remove(assemblyModel);
        }

        public void ClearAssemblies()
        {
            AssemblyModels.Clear();
        }

        public void AddSnk(string assemblyPath, string snk)
        {
            // Each entry whose Path matches gets the key, since several picked methods can come
            // from one assembly; no match changes nothing.
            foreach (AssemblyModel assemblyModel in AssemblyModels.Where(a => a.Path == assemblyPath))
            {
                assemblyModel.Snk = snk;
            }
        }
    }
}
