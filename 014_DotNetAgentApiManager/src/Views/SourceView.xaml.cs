/*
 * Source user control that builds its XAML content and then creates a SourcePresenter for itself.
 * IView.DataContext forwards to the control's own DataContext, so the presenter's assignment
 * drives binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Presenters;

namespace DotNetAgent.Api.Manager.Views
{
    /// <summary>
    /// Interaction logic for SourceView.xaml
    /// </summary>
    public partial class SourceView : UserControl, ISourceView
    {
        #region Instance Variables
        SourcePresenter presenter;
        #endregion Instance Variables
        #region Constructor
        public SourceView()
        {
            InitializeComponent();
            InitializePresenter();
        }
        #endregion Constructor
        #region Private Methods
        private void InitializePresenter()
        {
            presenter = new SourcePresenter(this);
        }
        /// <summary>
        /// Focusing a TreeViewItem selects it, so a right click selects the item under the pointer.
        /// Marking the event handled keeps enclosing tree items from taking focus back.
        /// </summary>
        private void TreeViewItem_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ((TreeViewItem)sender).Focus();
            e.Handled = true;
        }
        #endregion Private Methods
        #region ISourceView Members

        object IView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        #endregion
    }
}
