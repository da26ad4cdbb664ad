/*
 * Window that shows error details, bound to the locator's configuration view model.
 */
using System.Windows;
using System.Windows.Controls;
using DotNetAgent.SettingsUI.ViewModel;

namespace DotNetAgent.SettingsUI
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        /// <summary>
        /// Not read or set by the code shown here.
        /// </summary>
        public string Message { get; set; }
        public ErrorWindow()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
