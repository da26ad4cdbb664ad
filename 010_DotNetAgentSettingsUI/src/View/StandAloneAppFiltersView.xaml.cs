/*
 * Code-behind for the standalone application filter panel, bound to the shared config view model
 * through its ViewModel property. It blocks certain keys in text boxes and passes mouse-wheel
 * scrolling from the list to the surrounding scroll viewer.
 */
namespace DotNetAgent.SettingsUI.View
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for StandAloneAppFiltersView.xaml
    /// </summary>
    public partial class StandAloneAppFiltersView : UserControl
    {
        /// <summary>
        /// These keys are swallowed by the text-box key handler. The list is public and static, so
        /// any change to it affects every instance.
        /// </summary>
        public static IList<Key> restrictedChars = new List<Key> { Key.Add, Key.Divide, Key.Multiply, Key.Space };

        /// <summary>
        /// Initializes a new instance of the <see cref="StandAloneAppFiltersView" /> class.
        /// </summary>
        public StandAloneAppFiltersView()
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

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (restrictedChars.Contains(e.Key))
                e.Handled = true;
        }

        private void MonitorAll_Checked(object sender, RoutedEventArgs e)
        { }

        private void MonitorAll_Unchecked(object sender, RoutedEventArgs e)
        { }

        private void Monitor_Checked(object sender, RoutedEventArgs e)
        { }

        private void Monitor_Unchecked(object sender, RoutedEventArgs e)
        { }

        private void ListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (this.scViewer != null)
            {
                // Delta is positive when the wheel turns up, so subtracting it scrolls up: an
                // offset of 300 with a delta of 120 becomes 180.
                this.scViewer.ScrollToVerticalOffset(this.scViewer.VerticalOffset - e.Delta);
                // Marking the event handled keeps the list from also scrolling itself.
                e.Handled = true;
            }
        }
    }
}
