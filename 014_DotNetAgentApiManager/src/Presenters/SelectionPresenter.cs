/*
 * Keeps the selection view's SelectionViewModel in step with the controller: selection-change
 * events add or remove assembly models, and signing-key events pass the key on to the view model.
 * Setup runs synchronously in the constructor, subscribing to the controller and then binding the
 * view model as the view's data context. A change event with IsClear set empties the view model
 * before its action is applied, so a clearing Add replaces the current list. Failures while adding
 * or removing are logged, and models handled before the failure stay applied.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.ViewModels;
using DotNetAgent.CecilInstrumentation.Models;
using Microsoft.Win32;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Api.Manager.Presenters
{
    public class SelectionPresenter
    {
        SelectionViewModel selectionViewModel;

        ISelectionView view { get; set; }
        public SelectionPresenter(ISelectionView view)
        {
            this.view = view;
            Initialize();
        }

        void Initialize()
        {
            AgentLogger.Instance.Log.Info("Selection View Loaded...");
            ApiController.Instance.OnSelectionChanged += Controller_OnSelectionChanged;
            ApiController.Instance.OnSnkAdded += SnkAdded;

            selectionViewModel = new SelectionViewModel();
            view.DataContext = selectionViewModel;
        }

        void SnkAdded( object sender, SnkEventArgs e )
        {
            selectionViewModel.AddSnk( e.AssemblyPath, e.Snk );
        }

        void Controller_OnSelectionChanged( object sender, SelectionChangeEventArgs e )
        {
            // The clear happens regardless of the action; for example, IsClear with Remove leaves
            // the list empty.
            if ( e.IsClear )
            {
                selectionViewModel.ClearAssemblies();
            }
            // Actions other than Add and Remove change nothing beyond the optional clear.
            switch ( e.ApiAction )
            {
                case ApiAction.Add:
                    AddAssemblyModels( e.AssemblyModels );
                    break;

                case ApiAction.Remove:
                    RemoveAssemblyModels( e.AssemblyModels );
                    break;
            }
        }

        void AddAssemblyModels( IEnumerable<AssemblyModel> _assemblyModels )
        {
            try
            {
                // Models go in one at a time; an exception stops the loop but keeps the models
                // already added.
                foreach (AssemblyModel assemblyModel in _assemblyModels)
                {
                    selectionViewModel.AddAssembly(assemblyModel);
                }
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at SelectionPresenter AddAssemblyModels; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
        }

        void RemoveAssemblyModels( IEnumerable<AssemblyModel> _assemblyModels )
        {
            try
            {
                // As with adding, an exception part way leaves the earlier removals in effect.
                foreach (AssemblyModel assemblyModel in _assemblyModels)
                {
                    selectionViewModel.RemoveAssembly(assemblyModel);
                }
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at RemoveAssemblyModels; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
        }
    }
}
