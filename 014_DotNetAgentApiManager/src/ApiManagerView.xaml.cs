/*
 * Defines the main WPF window class, which only loads its XAML-defined layout on construction.
 */
using System.Windows;
using System.Windows.Threading;
using DotNetAgent.Api.Manager.Util;

namespace DotNetAgent.Api.Manager {
    /// <summary>
    /// ApiManagerView.xaml 的交互逻辑
    /// </summary>
    public partial class ApiManagerView : Window {
        public ApiManagerView() {
            InitializeComponent();
        }
    }
}
