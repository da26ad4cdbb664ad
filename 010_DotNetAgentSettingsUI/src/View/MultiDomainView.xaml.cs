namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for MultiDomainView.xaml
    /// </summary>
    public partial class MultiDomainView : UserControl
    {
        /// <summary>
        /// Keeps the reset warning to at most once per view instance.
        /// </summary>
        private bool hasShownPopup = false;
        /// <summary>
        /// Baseline the change handler compares against, captured when the view first loads.
        /// </summary>
        private bool initialCheckboxValue;
        /// <summary>
        /// Stays false until the view first loads, which keeps the handler silent.
        /// </summary>
        private bool isLoaded = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiDomainView" /> class.
        /// </summary>
        public MultiDomainView()
        {
            this.InitializeComponent();
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
            this.multiDomainCheckBox.Checked += new RoutedEventHandler(this.MultiDomainSupport_CheckedChanged);
            this.multiDomainCheckBox.Unchecked += new RoutedEventHandler(this.MultiDomainSupport_CheckedChanged);
            this.Loaded += (s, args) =>
            {
                if (!this.isLoaded)
                {
                    this.initialCheckboxValue = this.multiDomainCheckBox.IsChecked.GetValueOrDefault();
                    this.isLoaded = true;
                }
            };
        }

        private void MultiDomainSupport_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // The baseline is taken here only if the view has not loaded yet.
            if (!this.isLoaded)
                this.initialCheckboxValue = this.multiDomainCheckBox.IsChecked.GetValueOrDefault();
            this.isLoaded = true;
            this.MultiDomainSupport_CheckedChanged(sender, new RoutedEventArgs());
        }

        private void MultiDomainSupport_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Toggles before the view first loads raise no warning.
            if (!this.isLoaded)
                return;
            bool currentCheckboxValue = this.multiDomainCheckBox.IsChecked.GetValueOrDefault();
            // Warns only when the value differs from the baseline and no warning has been shown
            // yet.
            if (!this.hasShownPopup && currentCheckboxValue != this.initialCheckboxValue)
            {
                MessageBox.Show("This change requires an IIS reset.", "IIS Reset Required", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.hasShownPopup = true;
            }
        }
    }
}
