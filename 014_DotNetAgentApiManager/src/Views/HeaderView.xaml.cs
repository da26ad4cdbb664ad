/*
 * Header user control that builds its XAML content and then creates a HeaderPresenter, which sets
 * the data context. IView.DataContext is implemented explicitly and forwards to the control's own
 * DataContext, so presenter assignments drive WPF binding.
 */
using System.Windows;
using System.Windows.Controls;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Presenters;

namespace DotNetAgent.Api.Manager.Views
{
    /// <summary>
    /// Interaction logic for HeaderView.xaml
    /// </summary>
    public partial class HeaderView : UserControl, IHeaderView
    {
        #region Instance Variables
        /// <summary>
        /// Keeps a reference to the presenter for the life of the view.
        /// </summary>
        HeaderPresenter presenter;
        #endregion Instance Variables
        #region Constructor
        public HeaderView()
        {
            InitializeComponent();
            InitializePresenter();
        }
        #endregion Constructor
        #region Private Methods
        private void InitializePresenter()
        {
            presenter = new HeaderPresenter(this);
        }
        #endregion Private Methods
        #region IView Members

        object IView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        #endregion
    }
}
