/*
 * Binds a fresh HeaderViewModel to the header view as its data context and logs the load. Unlike
 * the destination presenter, this runs synchronously in the constructor, and no controller events
 * are subscribed.
 */
using System.Windows;
using System.Windows.Threading;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Models;
using DotNetAgent.Api.Manager.ViewModels;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Api.Manager.Presenters
{
    public class HeaderPresenter
    {
        HeaderViewModel headerViewModel;
        readonly IHeaderView view;

        public HeaderPresenter(IHeaderView view)
        {
            this.view = view;
            Initialize();
        }

        void Initialize()
        {
            AgentLogger.Instance.Log.Info("Header View Loaded...");
            InitializeData();
        }

        void InitializeData()
        {
            headerViewModel = new HeaderViewModel();
            view.DataContext = headerViewModel;
        }
    }
}
