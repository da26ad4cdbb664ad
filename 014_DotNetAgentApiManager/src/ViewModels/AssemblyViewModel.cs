/*
 * Presents one assembly model as a tree node, reading and writing most of its properties straight
 * through to the wrapped AssemblyModel. The constructor stores the model, creates the node's
 * commands and subscribes to the shared ApiController copy-script event, whose handler only
 * re-announces HasCustomMethod. The FullName, Architecture and Runtime setters announce their own
 * change, StrongNameKey announces HasSnk instead, and Path announces nothing. Child ClassViewModel
 * nodes are built from the model's class list when LoadChildren runs, and each one receives this
 * node.
 */
using System;
using System.Windows;
using System.IO;
using DotNetAgent.Api.Manager.Common;
using DotNetAgent.Api.Manager;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.CecilInstrumentation;
using DotNetAgent.CecilInstrumentation.Models;
using DotNetAgent.Api.Manager.Util;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.ApiEventArgs;

namespace DotNetAgent.Api.Manager.ViewModels
{
    public class AssemblyViewModel : TreeViewItemViewModel
    {

        public AssemblyViewModel(AssemblyModel _assemblyModel)
            : base(null, true)
        {
            Initialize(_assemblyModel);
        }

        private AssemblyModel assemblyModel;

        private void Initialize(AssemblyModel _assemblyModel)
        {
            assemblyModel = _assemblyModel;
            LoadSnkCommand = new LoadSnkCommand();
            RemoveCommand = new RemoveCommand();
            CopyScriptCommand = new CopyScriptCommand();
            Select = new SelectCommand();
            (ApiController.Instance).OnCopyScript += new EventHandler<CopyScriptEventArgs>(CopyScript);
        }

        private void CopyScript(object sender, CopyScriptEventArgs e)
        {
            // No value is stored here; a binding that re-reads HasCustomMethod gets a freshly
            // computed answer from GeneralUtility.
            OnPropertyChanged("HasCustomMethod");
        }

        public LoadSnkCommand LoadSnkCommand { get; set; }
        public RemoveCommand RemoveCommand { get; set; }
        public CopyScriptCommand CopyScriptCommand { get; set; }
        public SelectCommand Select { get; set; }

        public override string Name
        {
            get
            {
                return assemblyModel.Name;
            }
            set
            {
                // The chained assignment writes the value to the model first, then passes the same
                // value to the base setter.
                base.Name = assemblyModel.Name = value;
            }
        }

        public string Path
        {
            get
            {
                return assemblyModel.Path;
            }
            set
            {
                // No change is raised, so bindings to Path or AssemblyImagePath won't refresh on
                // their own after a set.
                assemblyModel.Path = value;
            }
        }

        public string AssemblyImagePath
        {
            get
            {
                // File existence is checked on every read. For a missing file the node is also
                // made non-hit-testable as a side effect, and nothing in this class sets it back
                // to true.
                if (File.Exists(assemblyModel.Path))
                    return "..\\Images\\Assembly.png";
                else
                {
                    IsHitTestVisible = false;
                    return "..\\Images\\AssemblyWarning.png";
                }
            }
        }

        public string StrongNameKey
        {
            get
            {
                return assemblyModel.Snk;
            }
            set
            {
                assemblyModel.Snk = value;
                // Only HasSnk is announced, because that flag is derived from the key path just
                // written.
                OnPropertyChanged("HasSnk");

            }
        }

        public string FullName
        {
            get
            {
                return assemblyModel.FullName;
            }
            set
            {
                assemblyModel.FullName = value;
                OnPropertyChanged("FullName");
            }
        }

        public string Architecture
        {
            get
            {
                return assemblyModel.Architecture;
            }
            set
            {
                assemblyModel.Architecture = value;
                OnPropertyChanged("Architecture");
            }
        }

        public string Runtime
        {
            get
            {
                return assemblyModel.Runtime;
            }
            set
            {
                assemblyModel.Runtime = value;
                OnPropertyChanged("Runtime");

            }
        }

        /// <summary>
        /// Returns true when a key path is set.
        /// </summary>
        public bool HasSnk
        {
            get
            {
                return !(string.IsNullOrEmpty(assemblyModel.Snk));
            }
        }

        public bool HasCustomMethod
        {
            get
            {
                // Computed on each read from the assembly name alone.
                return GeneralUtility.HasCustomMethod(assemblyModel.Name);
            }
        }

        public override void LoadChildren()
        {
            try
            {
                // If an exception is thrown partway through, the children already added stay in
                // place, the remaining classes are skipped, and the error is only logged.
                foreach (ClassModel c in assemblyModel.ClassModels)
                {
                    this.Children.Add(new ClassViewModel(c, this));
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at AssemblyViewModel Children Loading; Ex: {0}, st: {1}", e.Message, e.StackTrace);
            }
        }
    }
}
