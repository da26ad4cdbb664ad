/*
 * Event data for a selection change: the affected assembly models, whether they were added or
 * removed, and a clear flag.
 */
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.CecilInstrumentation.Models;
using System.Collections.ObjectModel;
using System;
namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class SelectionChangeEventArgs : EventArgs
    {
        public SelectionChangeEventArgs(ObservableCollection<AssemblyModel> assemblyModels, ApiAction apiAction,bool isClear)
        {
            // Keeps the caller's collection itself, not a copy as MoveEventArgs does, so later
            // edits to it show through; ApiAction and IsClear stay publicly settable.
            AssemblyModels = assemblyModels;
            ApiAction = apiAction;
            IsClear = isClear;
        }
        public ApiAction ApiAction { get; set; }

        public bool IsClear { get; set; }

        public ObservableCollection<AssemblyModel> AssemblyModels { get; private set; }
    }
}
