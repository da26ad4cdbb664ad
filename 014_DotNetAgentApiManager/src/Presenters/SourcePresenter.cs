/*
 * Binds the source view to a PackageViewModel built from the catalogue file. The presenter
 * subscribes to controller events once, at construction, and loads straight away. It builds a
 * fresh view model on each OnSourceLoaded. Expand and collapse requests go to whichever view model
 * is current.
 */
using System;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.ViewModels;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Api.Manager.Presenters
{
    /// <summary>
    /// Shows the catalogue (AssemblyReader.xml) as the assembly tree, loaded again whenever the
    /// source changes.
    /// </summary>
    public class SourcePresenter
    {
        readonly ISourceView view;
        /// <summary>
        /// Replaced on each successful load; the view's DataContext is set to the same instance.
        /// </summary>
        PackageViewModel packageViewModel;

        public SourcePresenter(ISourceView view)
        {
            this.view = view;
            Initialize();
        }

        void Initialize()
        {
            AgentLogger.Instance.Log.Info("Source View Loaded...");
            ApiController.Instance.OnSourceLoaded += SourceLoaded;
            ApiController.Instance.OnExpandCollapsed += ExpandCollapsed;
            // Loading in the constructor shows the tree as soon as the view creates its presenter.
            LoadSource();
        }

        void SourceLoaded(object sender, EventArgs e)
        {
            LoadSource();
        }

        void ExpandCollapsed(object sender, ExpandEventArgs e)
        {
            if (e.IsExpand)
            {
                packageViewModel.ExpandAll();
            }
            else
            {
                packageViewModel.CollapseAll();
            }
        }

        void LoadSource()
        {
            try
            {
                // A missing catalogue gives an empty tree, since LoadSourceModel checks
                // File.Exists; malformed XML or a missing attribute throws into the catch, and the
                // previous view model and DataContext stay.
                packageViewModel = new PackageViewModel(ApiController.Instance.LoadSourceModel(GeneralUtility.AssemblyReaderXmlFile));
                view.DataContext = packageViewModel;
            }
            catch (Exception ex)
            {
                ApiController.Instance.SendNotification("Assemblies could not be loaded: " + ex.Message, LogType.Error, NotifyType.Message);
            }
        }
    }
}
