/*
 * Creates its SelectionPresenter and opens the component dialog as a modal child of the hosting
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Presenters;

namespace DotNetAgent.Api.Manager.Views
{
    /// <summary>
    /// The methods picked in the saved list: remove them, or give them a component.
    /// </summary>
    public partial class SelectionView : UserControl, ISelectionView
    {
        SelectionPresenter presenter;

        public SelectionView()
        {
            InitializeComponent();
            presenter = new SelectionPresenter(this);
        }

        object IView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        private void btnComponent_Click(object sender, RoutedEventArgs e)
        {
            ComponentDialogView componentDialogView = new ComponentDialogView();
            // The Owner is the window containing this control, so the dialog stays above that
            // window while it is open.
            componentDialogView.Owner = Window.GetWindow(this);
            componentDialogView.ShowDialog();
        }
    }
}
