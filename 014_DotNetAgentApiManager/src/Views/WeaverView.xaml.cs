/*
 * Code-behind for a user control that does nothing beyond loading its markup.
 */
using System.Windows.Controls;

namespace DotNetAgent.Api.Manager.Views
{
    public partial class WeaverView : UserControl
    {
        public WeaverView()
        {
            InitializeComponent();
        }
    }
}
