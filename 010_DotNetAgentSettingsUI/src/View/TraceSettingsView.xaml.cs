/*
 * Code-behind for the trace settings panel, bound to the shared config view model, with a handler
 * that limits typed input to digits.
 */
namespace DotNetAgent.SettingsUI.View
{
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for TraceSettingsView.xaml
    /// </summary>
    public partial class TraceSettingsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceSettingsView" /> class.
        /// </summary>
        public TraceSettingsView()
        {
            InitializeComponent();
            DataContext = ViewModel;
        }

        public ConfigViewModel ViewModel
        {
            get
            {
                return ViewModelLocator.CurrentConfigViewModel;
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // If the typed text holds any character other than a digit, the input is marked
            // handled so it is not inserted: "7" passes, while "-" or "a" is dropped.
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
