using System.Windows.Controls;

namespace DotNetAgent.Api.Manager.UserControls
{
    /// <summary>
    /// The weaver's output of a WeaverViewModel, shown by WeaverCommand in its own window.
    /// </summary>
    public partial class CustomInstrumentView : UserControl
    {
        public CustomInstrumentView()
        {
            InitializeComponent();
        }
    }
}
