/*
 * Application filter panel bound to the locator's configuration view model. It blocks certain keys
 * in text boxes and refreshes the list whenever a monitor check box changes state. Wheel input
 * over the list is redirected to the outer scroll viewer, and hyperlinks open through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using DotNetAgent.SettingsUI.ViewModel;
using DotNetAgent.SettingsUI.Model;

namespace DotNetAgent.SettingsUI.View
{
    /// <summary>
    /// Interaction logic for AppFilters.xaml
    /// </summary>
    public partial class AppFilters : UserControl
    {
        /// <summary>
        /// These keys (keypad add, divide, multiply and space) are swallowed by
        /// TextBox_PreviewKeyDown. The list is static, so every instance shares it.
        /// </summary>
        public static IList<Key> restrictedChars = new List<Key>() { Key.Add, Key.Divide, Key.Multiply, Key.Space };
        public ConfigViewModel ViewModel
        {
            get
            {
                return ViewModelLocator.CurrentConfigViewModel;
            }
        }
        public AppFilters()
        {
            InitializeComponent();
            DataContext = ViewModel;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
          
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(restrictedChars.Contains(e.Key))
                e.Handled = true;
        }

        private void MonitorAll_Checked(object sender, RoutedEventArgs e)
        {
            // Refresh rebuilds the list view, so items re-read values that depend on the
            // monitor-all state.
            lstView.Items.Refresh();
        }

        private void MonitorAll_Unchecked(object sender, RoutedEventArgs e)
        {
            lstView.Items.Refresh();
        }


        private void Monitor_Checked(object sender, RoutedEventArgs e)
        {
            lstView.Items.Refresh();
        }

        private void Monitor_Unchecked(object sender, RoutedEventArgs e)
        {
            lstView.Items.Refresh();

        }


        private void scViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
         
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(e.Uri.ToString()))
                {
                    // Starts the link's URI with its default handler. Any exception is caught and
                    // ignored, so a failed launch leaves the panel as it was.
                    Process.Start(e.Uri.ToString());
                }
            }
            catch (Exception)
            {
            }
         
        }

        private void ListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
             if (scViewer != null)
            {
                // One wheel notch away from the user gives a Delta of 120 and lowers the offset by
                // 120. Setting Handled stops the list's own scrolling from taking the wheel.
                scViewer.ScrollToVerticalOffset(scViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }

        }
    }
}
