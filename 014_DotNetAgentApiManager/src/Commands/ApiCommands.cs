/*
 * WPF commands for the API manager window. Each Execute reads its binding parameter, performs one
 * UI or file action, and passes the result to the ApiController singleton, which publishes events
 * or sends notifications to the rest of the application. The load commands share
 * LoadCommand.LoadDialog to collect file paths, then call a controller load method. They call
 * PublishSourceLoaded only when that method returns true. The help and recycle commands catch
 * exceptions from starting processes and log them at debug level, so the user sees no message.
 */
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.UserControls;
using DotNetAgent.Api.Manager.Util;
using DotNetAgent.Util;
using DotNetAgent.Api.Manager.ViewModels;
using DotNetAgent.CecilInstrumentation.Models;
using WelreRel.DotNetAgent.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using WebServerManager.Util;

namespace DotNetAgent.Api.Manager.Commands
{
    /// <summary>
    /// This is the base for every command here. CanExecute always returns true and
    /// CanExecuteChanged is never raised, so bound controls stay enabled. Subclasses override only
    /// Execute, whose base version does nothing.
    /// </summary>
    public class ApiCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        { }
    }

    public class ApiRemoveCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            if (parameter is SelectionViewModel)
            {
                SelectionViewModel selectionViewModel = parameter as SelectionViewModel;
                // The removal is published before ClearAssemblies runs, so the controller is
                // called while the selection still holds the assemblies.
                ApiController.Instance.PublishAPIRemoved(selectionViewModel.AssemblyModels);
                AgentLogger.Instance.Log.Info("Removing Methods..");
                selectionViewModel.ClearAssemblies();
            }
        }
    }

    public class CopyScriptCommand : ApiCommand
    {
        private const string QUOTE = "\"";

        public override void Execute(object parameter)
        {
            if (parameter != null)
            {
                // The parameter is an assembly name. Its package XML path is built with an .xml
                // extension, and the script is offered only when that file already exists.
                String packagePath = GeneralUtility.GetCustomDataFilePath(parameter.ToString(), ".xml");
                if (File.Exists(packagePath))
                {
                    // Both paths are wrapped in double quotes so that a path containing spaces
                    // stays one argument, giving a command of the form "<weaver exe>" "<package
                    // xml>".
                    Clipboard.SetText(QUOTE + GeneralUtility.AssemblyWeaverExeFile + QUOTE + " " + QUOTE + packagePath + QUOTE);
                    ApiController.Instance.SendNotification("Script Copied to Clipboard..!!!", LogType.Info, NotifyType.Message);
                }
                else
                {
                    ApiController.Instance.SendNotification("Save Methods to Generate script..!!!", LogType.Info, NotifyType.Message);
                }
            }
        }
    }

    public class ExitCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            Application.Current.MainWindow.Close();
        }
    }

    public class ExpandCollapseCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            // A non-null parameter is expected. Only the exact string ExpandAll gives true
            // (expand); any other string gives false (collapse).
            ApiController.Instance.PublishExpandCollapsed(parameter.ToString().Equals("ExpandAll"));
        }
    }

    public class HelpDocCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            try
            {
                // Process.Start opens the document with the shell's default handler. If the file
                // or handler is missing, it throws; the exception is only logged at debug level,
                // so no notification appears.
                Process.Start(GeneralUtility.HelpDocPath);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.DebugFormat("Ex: {0}", ex.ToString());
            }
        }
    }

    public class HelpOnlineCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            try
            {
                // The online help page opens through the shell's default browser, and failures are
                // only logged.
                Process.Start("https://help.example/apm/dotnet-agent/custom-instrumentation-using-api-manager.html");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.DebugFormat("Ex: {0}", ex.ToString());
            }
        }
    }

    public class RecycleAppPoolCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            try
            {
                // w3wp is the IIS worker process name. Recycling runs only when at least one such
                // process exists; otherwise the user is told that none are running.
                if (Process.GetProcessesByName("w3wp").Length > 0)
                {
                    RecycleUtility.RecycleAllAppPools();
                    ApiController.Instance.SendNotification("IIS application pools are recycled.", LogType.Info, NotifyType.Message);
                }
                else
                {
                    ApiController.Instance.SendNotification("No worker process(es) running.", LogType.Info, NotifyType.Message);
                }

                // This runs after either branch. If recycling throws, this call is skipped and the
                // exception is only logged.
                ApiController.Instance.ToggleRecycleAppPool(false);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.DebugFormat("Ex: {0}", ex.ToString());
            }
        }
    }

    public class ViewDataCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            ViewData();
        }

        private void ViewData()
        {
            bool dataAvailable = false;
            // The loop sets the flag when DataPath directly contains any file; subdirectories are
            // not counted. DataPath must exist, or EnumerateFiles throws.
            foreach (String file in Directory.EnumerateFiles(GeneralUtility.DataPath))
            {
                dataAvailable = true;
            }

            if (dataAvailable)
            {
                // This opens the data folder itself in the shell's file browser, not a single
                // file.
                Process.Start(GeneralUtility.DataPath);
            }
            else
            {
                ApiController.Instance.SendNotification("Save Methods to View Data.", LogType.Error, NotifyType.Message);
            }
        }
    }

    public class LoadCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            // A multi-select dialog is shown for .dll and .exe files. A cancelled dialog gives an
            // empty list, which is still passed to ReadAssembly, and the tree reloads only when
            // ReadAssembly returns true.
            List<String> pathNames = LoadDialog(".dll", "DotNet files (*.dll, *.exe)|*.dll;*.exe", true);
            if (ApiController.Instance.ReadAssembly(pathNames))
            {
                ApiController.Instance.PublishSourceLoaded();
            }
        }

        /// <summary>
        /// Returns all chosen paths in multi-select mode and one path otherwise. ShowDialog returns
        /// a nullable bool, so a cancelled or closed dialog (false or null) leaves the list empty.
        /// </summary>
        protected List<String> LoadDialog(string defaultExt, string filter, bool multiSelect)
        {
            List<String> pathNames = new List<String>();

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = defaultExt;
            dlg.Filter = filter;
            dlg.Multiselect = multiSelect;

            // Open document
            if (dlg.ShowDialog() == true)
            {
                if (multiSelect)
                {
                    string[] filenames = dlg.FileNames;
                    pathNames.AddRange(filenames);
                }
                else
                {
                    pathNames.Add(dlg.FileName);
                }
            }

            return pathNames;
        }
    }

    public class LoadSnkCommand : LoadCommand
    {
        public override void Execute(object parameter)
        {
            if (parameter != null)
            {
                // The parameter names the assembly that the chosen key file belongs to. Only the
                // first path is used, and nothing is published if the dialog is cancelled.
                string assemblyName = parameter.ToString();
                List<String> pathNames = LoadDialog(".snk", "Snk files (.snk)|*.snk", false);
                if (pathNames.Count > 0)
                {
                    string snkPath = pathNames[0];
                    ApiController.Instance.PublishSnkAdded(assemblyName, snkPath);
                }
            }
        }
    }

    public class LoadXmlCommand : LoadCommand
    {
        public override void Execute(object parameter)
        {
            List<String> pathNames = LoadDialog(".xml", "Xml files (.xml)|*.xml", false);
            if (pathNames.Count > 0)
            {
                string xmlPath = pathNames[0];
                AgentLogger.Instance.Log.InfoFormat("Xml Loaded; Xml Path : {0}", xmlPath);
                // The tree is refreshed only when the controller reports that the XML file loaded.
                if (ApiController.Instance.LoadXml(xmlPath))
                {
                    ApiController.Instance.PublishSourceLoaded();
                }
            }
        }
    }

    public class RemoveCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            if (parameter != null)
            {
                string assemblyPath = parameter.ToString();
                // The parameter is an assembly path. The notification shows only the file name
                // without its extension, so C:\bin\Shop.Api.dll appears as Shop.Api.
                if (ApiController.Instance.RemoveAssembly(assemblyPath))
                {
                    ApiController.Instance.SendNotification(String.Format("Package {0} is Removed.", Path.GetFileNameWithoutExtension(assemblyPath)), LogType.Info, NotifyType.Message);
                    ApiController.Instance.PublishSourceLoaded();
                }
            }
        }
    }

    public class UndoLoadXmlCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            // The tree reloads only when the controller reports that an earlier XML load was
            // undone.
            if (ApiController.Instance.UndoLoadXml())
            {
                ApiController.Instance.PublishSourceLoaded();
            }
        }
    }

    public class WeaverCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            if (parameter is WeaverViewModel)
            {
                // A new window is built on each call, with CustomInstrumentView as content and the
                // view model as data context so the view binds to it. ShowDialog blocks until the
                // window closes.
                Window editWindow = new Window
                {
                    Title = "Custom Instrumentation Data",
                    Content = new CustomInstrumentView(),
                    DataContext = parameter as WeaverViewModel
                };
                editWindow.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Sends the checked methods under the given tree node (an assembly) to the selection that is
    /// saved, one single-method AssemblyModel per method.
    /// </summary>
    public class SelectCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            TreeViewItemViewModel item = parameter as TreeViewItemViewModel;
            if (item != null)
            {
                List<AssemblyModel> assemblyModels = new List<AssemblyModel>();
                foreach (TreeViewItemViewModel classViewModel in item.Children)
                {
                    foreach (TreeViewItemViewModel methodViewModel in classViewModel.Children)
                    {
                        // Exactly two levels are walked, classes and then methods. Only
                        // MethodViewModel items whose nullable IsChecked is true are kept;
                        // unchecked and indeterminate (null) items are skipped. An empty list is
                        // still published.
                        if (methodViewModel is MethodViewModel && methodViewModel.IsChecked == true)
                        {
                            assemblyModels.Add((methodViewModel as MethodViewModel).GetAssemblyModel());
                        }
                    }
                }
                ApiController.Instance.PublishAPIAdded(assemblyModels);
            }
        }
    }

    /// <summary>
    /// Drops the unsaved changes: the saved selection is loaded again.
    /// </summary>
    public class ResetCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            ApiController.Instance.PublishReset();
        }
    }

    /// <summary>
    /// Loads the assembly tree again from the catalogue.
    /// </summary>
    public class RefreshCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            ApiController.Instance.PublishSourceLoaded();
        }
    }

    /// <summary>
    /// Saves the selection; the parameter "Instrument" also runs the weaver on it.
    /// </summary>
    public class ProcessCommand : ApiCommand
    {
        public override void Execute(object parameter)
        {
            // Calling Equals on the literal handles a null parameter: null or any value other than
            // Instrument saves without running the weaver.
            ApiController.Instance.PublishSaved("Instrument".Equals(parameter));
        }
    }
}
