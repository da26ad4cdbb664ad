/*
 * Fallback configuration window that App opens when the availability check fails. It binds to the
 * same locator view model and tracks a single ErrorWindow, which it reuses while open and
 * recreates after that window is closed.
 */
using DotNetAgent.SettingsUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.SettingsUI
{
    /// <summary>
    /// Interaction logic for DefaultConfigWindow.xaml
    /// </summary>
    public partial class DefaultConfigWindow : Window
    {
        ErrorWindow errorInfo;
        public DefaultConfigWindow()
        {
            InitializeComponent();
            this.Title += " (Agent Version 7.3.1)";
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }

        public void OnError()
        {
            // Reuses the open error window; the field is cleared on Closed, so a fresh one is
            // built after a close.
            if (errorInfo == null)
            {
                this.errorInfo = new ErrorWindow();
                this.errorInfo.Closed += errorInfo_Closed;
            }
            this.errorInfo.Show();
            this.errorInfo.Activate();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing this window also closes its error window.
            if (errorInfo != null) errorInfo.Close();
            base.OnClosed(e);
        }

        private void errorInfo_Closed(object sender, EventArgs e)
        {
            errorInfo = null;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            OnError();
        }

    }
}
