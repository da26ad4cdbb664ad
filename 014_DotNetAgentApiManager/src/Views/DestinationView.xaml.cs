/*
 * Creates its DestinationPresenter and forwards list selection and button clicks to it, passing
 * the ListView's SelectedItems at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Presenters;

namespace DotNetAgent.Api.Manager.Views
{
    /// <summary>
    /// The methods that are saved (and instrumented); selecting rows shows them in the selection
    /// view.
    /// </summary>
    public partial class DestinationView : UserControl, IDestinationView
    {
        DestinationPresenter presenter;

        public DestinationView()
        {
            InitializeComponent();
            presenter = new DestinationPresenter(this);
        }

        /// <summary>
        /// The explicit IView member maps the presenter's DataContext onto the control's own, so
        /// setting it rebinds the XAML.
        /// </summary>
        object IView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        private void lvMethods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            presenter.SelectionChanged(lvMethods.SelectedItems);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            presenter.RemoveMethods(lvMethods.SelectedItems);
        }

        private void btnIgnore_Click(object sender, RoutedEventArgs e)
        {
            // Passes no arguments; the presenter holds whatever state the warning concerns.
            presenter.IgnoreMethodCountWarning();
        }
    }
}
