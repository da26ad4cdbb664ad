/*
 * Drives the destination view by holding a PackageViewModel built from the controller's loaded
 * output model and keeping it in step with controller events for added and removed assembly
 * models, signing keys, components, resets and saves. Setup is queued on the dispatcher, so event
 * subscriptions and the first load happen after construction, and the public methods dereference
 * packageViewModel assuming that has run. Selections from the view are turned into assembly models
 * in one shared collection, which is published to the controller or passed to removal, and which
 * ComponentAdded copies into the component and then empties. A save runs only when the model is
 * marked modified and every assembly file exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Models;
using DotNetAgent.Api.Manager.ViewModels;
using DotNetAgent.CecilInstrumentation.Models;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Api.Manager.Presenters
{
    public class DestinationPresenter
    {
        readonly IDestinationView view;
        SaveCommand saveCommand;
        PackageViewModel packageViewModel;

        /// <summary>
        /// Shared buffer: GetAssemblyModels clears and refills it on each selection, and
        /// ComponentAdded empties it, so a component receives whatever was selected last.
        /// </summary>
        private ObservableCollection<AssemblyModel> assemblyModels = new ObservableCollection<AssemblyModel>();

        public DestinationPresenter( IDestinationView view )
        {
            this.view = view;

            // Queued at Loaded priority, so Initialize runs after the constructor returns; until
            // then packageViewModel is null and calls such as SetDataModified would throw.
            Dispatcher.CurrentDispatcher.BeginInvoke( DispatcherPriority.Loaded,
                                                    new Action( () => Initialize() ) );
        }

        /// <summary>
        /// To change file modification status
        /// </summary>
        public void SetDataModified()
        {
            // Marks pending changes so the next save event writes instead of only reporting that
            // nothing changed.
            packageViewModel.IsModified = true;
        }

        void Initialize()
        {
            AgentLogger.Instance.Log.Info( "Destination View Loaded..." );
            saveCommand = new SaveCommand();

            // Handlers are attached to the singleton controller, which routes its add, remove,
            // save, reset, key and component events here.
            ApiController.Instance.OnAPIAdded += Controller_OnAPIAdded;
            ApiController.Instance.OnAPIRemoved += Controller_OnAPIRemoved;
            ApiController.Instance.OnSaved += Controller_OnSaved;
            ApiController.Instance.OnReset += Reset;
            ApiController.Instance.OnSnkAdded += SnkAdded;
            ApiController.Instance.OnComponentAdded += ComponentAdded;

            LoadFromXml();
        }

        void ComponentAdded( object sender, ComponentEventArgs e )
        {
            // The copy is taken before Clear, because handing over the shared collection itself
            // would leave the component with an emptied list.
            packageViewModel.SetComponent( new List<AssemblyModel>( this.assemblyModels ), e.Component );
            this.assemblyModels.Clear();
        }

        void SnkAdded( object sender, SnkEventArgs e )
        {
            packageViewModel.SetSnk( e.AssemblyPath, e.Snk );
        }

        void Reset( object sender, EventArgs e )
        {
            AgentLogger.Instance.Log.Info( "Resetting Destination View..." );
            // Builds a new view model and rebinds the view. Marking it modified lets the next save
            // write the reloaded state even when nothing was edited.
            LoadFromXml();
            packageViewModel.IsModified = true;
        }

        void Controller_OnSaved( object sender, SaveEventArgs e )
        {
            try
            {
                // packageViewModel is still null if the load failed or Initialize has not run yet,
                // and then the save is skipped silently.
                if ( packageViewModel != null )
                {
                    PackageModel outputModel = packageViewModel.GetPackageModel();

                    if ( packageViewModel.IsModified )
                    {
                        // ValidateAssembly reports each missing file itself, so a failed check
                        // writes nothing and needs no message here.
                        if ( ValidateAssembly( outputModel.AssemblyModels ) )
                        {
                            saveCommand.IsInstrument = e.IsInstrument;
                            saveCommand.Execute( outputModel );
                            // Cleared only once written, so a save that validation blocked can be
                            // repeated.
                            packageViewModel.IsModified = false;
                        }
                        // Runs after any attempt on a modified model, including one that
                        // validation blocked.
                        ShowRecycleAppPoolNote();
                    }
                    else
                    {
                        ApiController.Instance.SendNotification( "No changes to save.", LogType.Info,
                                                                NotifyType.Message );
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; if the save command threw, IsModified
                // stays true, so the save can be retried.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at Controller_OnSaved; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
        }

        private void ShowRecycleAppPoolNote()
        {
            // Looks for running IIS worker processes (w3wp); the recycle note is switched on only
            // when at least one is found.
            int size = Process.GetProcessesByName("w3wp").Length;
            if (size != 0)
                ApiController.Instance.ToggleRecycleAppPool(true);
        }

        /// <summary>
        /// Checks every entry instead of stopping at the first miss, so all missing assemblies are
        /// reported at once; an empty sequence is valid.
        /// </summary>
        bool ValidateAssembly( IEnumerable<AssemblyModel> assemblyModels )
        {
            bool isValid = true;

            foreach ( AssemblyModel entry in assemblyModels )
            {
                if ( !File.Exists( entry.Path ) )
                {
                    ApiController.Instance.SendNotification( "Assembly [ " + entry.Name + " ] not exists.", LogType.Error,
                                                            NotifyType.Message );
                    isValid = false;
                }
            }
            return isValid;
        }

        private void Controller_OnAPIAdded( object sender, MoveEventArgs e )
        {
            packageViewModel.AddAssemblyModels( e.AssemblyModels );
        }

        private void Controller_OnAPIRemoved( object sender, MoveEventArgs e )
        {
            packageViewModel.RemoveAssemblyModels( e.AssemblyModels );
        }

        /// <summary>
        /// If loading or building the view model throws, the exception is logged and the earlier
        /// view model and DataContext, if any, stay in place.
        /// </summary>
        private void LoadFromXml()
        {
            try
            {
                PackageModel outputModel = ApiController.Instance.LoadOutputModel();
                packageViewModel = new PackageViewModel( outputModel );

                view.DataContext = packageViewModel;

                // The load is announced only when the model holds at least one assembly.
                if ( outputModel.AssemblyModels.Count > 0 )
                {
                    ApiController.Instance.SendNotification( "Custom instrument Method(s) Loaded.", LogType.Info,
                                                            NotifyType.Message );
                }
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at LoadFromXml at destination; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
        }

        public void SelectionChanged( IList selectedItems )
        {
            try
            {
                ObservableCollection<AssemblyModel> list = GetAssemblyModels( selectedItems );
                // Publishes the shared field itself, not a copy.
                ApiController.Instance.PublishSelectionChanged( list, ApiAction.Add, true );
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at SelectionChanged at destination; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Non-MethodViewModel items are skipped. For example, two selected methods plus one other
        /// item yield two models. The returned instance is always the assemblyModels field.
        /// </summary>
        private ObservableCollection<AssemblyModel> GetAssemblyModels( IList selectedItems )
        {
            assemblyModels.Clear();
            if ( selectedItems.Count > 0 )
            {
                foreach ( Object item in selectedItems )
                {
                    if ( item is MethodViewModel )
                    {
                        AssemblyModel model = ( item as MethodViewModel ).GetAssemblyModel();
                        assemblyModels.Add( model );
                    }
                }
            }
            return assemblyModels;
        }

        public void RemoveMethods( IList selectedItems )
        {
            ObservableCollection<AssemblyModel> o = GetAssemblyModels( selectedItems );
            // Removal gets a snapshot list rather than the shared collection.
            packageViewModel.RemoveAssemblyModels( new List<AssemblyModel>( o ) );
        }

        public void IgnoreMethodCountWarning()
        {
            // Raising the change for MethodCountWarning makes bindings re-read that warning now
            // that it is to be ignored.
            packageViewModel.IgnoreMethodCountWarning = true;
            packageViewModel.OnPropertyChanged( "MethodCountWarning" );
        }
    }
}
