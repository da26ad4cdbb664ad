/*
 * Code-behind for the ribbon header control. It builds its markup, then creates a presenter that
 * is handed this view. It exposes its DataContext through the view interface, opens the about
 * window, and collapses or expands the ribbon from a toggle button.
 */
using System.Windows;
using System.Windows.Controls;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Presenters;

namespace DotNetAgent.Api.Manager.Views
{
    /// <summary>
    /// Presents the RBN
    /// </summary>
    public partial class HeaderRibbonView : UserControl, IHeaderView
    {
        #region Methods...

        HeaderPresenter presenter;

        /// <summary>
        /// ctor
        /// </summary>
        public HeaderRibbonView()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the presenter gets a view whose named elements
            // already exist.
            InitializePresenter();
        }

        void InitializePresenter()
        {
            this.presenter = new HeaderPresenter(this);
        }

        #endregion

        #region IHeaderView members...

        /// <summary>
        /// Explicit implementation forwards to the control's own DataContext, so whatever the
        /// presenter sets is what the XAML bindings use.
        /// </summary>
        object IView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }
        
        #endregion

        #region Event handlers...

        protected void About_Click(object sender, RoutedEventArgs e)
        {
            AboutView aboutView = new AboutView();
            // Owner ties the dialog to the hosting window; ShowDialog blocks until it closes.
            aboutView.Owner = Window.GetWindow(this);
            aboutView.ShowDialog();
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the toggle minimizes the ribbon, and unchecking restores it.
            ribbon.IsMinimized = true;
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            ribbon.IsMinimized = false;
        }

        #endregion
    }
}
