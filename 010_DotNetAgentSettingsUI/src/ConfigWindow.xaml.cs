/*
 * Main configuration window. It binds to the locator's configuration view model and appends an
 * agent version to its title. It also opens at most one ErrorWindow at a time and closes that
 * window when it closes itself.
 */
using DotNetAgent.SettingsUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.Util;

namespace DotNetAgent.SettingsUI
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        ErrorWindow errorInfo;
        public ConfigWindow()
        {
            InitializeComponent();
            this.Title += " (Agent Version 7.3.1)";
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }

        public void OnError()
        {
            // A new ErrorWindow is created only when none is open. The Closed handler clears the
            // field, so a closed window is never shown again.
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
            // Closes any open error window so it does not outlive this window.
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
