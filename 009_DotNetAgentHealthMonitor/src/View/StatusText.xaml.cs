/*
 * A reusable status label whose text, fail text, result flag and pass brush are dependency
 * properties, so XAML can bind to them. It also implements INotifyPropertyChanged, and its CLR
 * setters raise change notices besides storing the value; bindings and styles set the dependency
 * properties directly, so those notices fire only when code uses the setters. Setting
 * PassForeground pushes the brush onto the named statusText and failStatusText elements, but only
 * if OverrideForeground is already true at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Media;

namespace DotNetAgent.HealthMonitor.View {
    /// <summary>
    /// Interaction logic for StatusText.xaml
    /// </summary>
    public partial class StatusText : UserControl, INotifyPropertyChanged {
        public static readonly DependencyProperty StatusValueProperty =
            DependencyProperty.Register(nameof(StatusValue), typeof(bool), typeof(StatusText), new UIPropertyMetadata(false));

        /// <summary>
        /// Until a value is set, the text is the literal word "Empty"; FailStatusTextValue below
        /// defaults to null instead.
        /// </summary>
        public static readonly DependencyProperty StatusTextValueProperty =
            DependencyProperty.Register(nameof(StatusTextValue), typeof(string), typeof(StatusText), new UIPropertyMetadata("Empty"));

        public static readonly DependencyProperty FailStatusTextValueProperty =
            DependencyProperty.Register(nameof(FailStatusTextValue), typeof(string), typeof(StatusText), new UIPropertyMetadata(null));

        public static readonly DependencyProperty PassForegroundProperty =
            DependencyProperty.Register(nameof(PassForeground), typeof(Brush), typeof(StatusText), new PropertyMetadata(null, OnForegroundChanged));

        /// <summary>
        /// Has no change callback, so switching it to true later does not reapply a PassForeground
        /// brush set earlier; set it first.
        /// </summary>
        public static readonly DependencyProperty OverrideForegroundProperty =
            DependencyProperty.Register(nameof(OverrideForeground), typeof(bool), typeof(StatusText), new UIPropertyMetadata(false));

        public StatusText() {
            InitializeComponent();
        }

        public bool StatusValue {
            get { return (bool)GetValue(StatusValueProperty); }
            // Also announces StatusTextValue and FailStatusTextValue, so anything bound to those
            // through this interface re-reads them when the result flips.
            set {
                SetValue(StatusValueProperty, value);
                OnPropertyChanged(nameof(StatusValue));
                OnPropertyChanged(nameof(StatusTextValue));
                OnPropertyChanged(nameof(FailStatusTextValue));
            }
        }

        public string StatusTextValue {
            get { return (string)GetValue(StatusTextValueProperty); }
            set {
                SetValue(StatusTextValueProperty, value);
                OnPropertyChanged(nameof(StatusTextValue));
            }
        }

        public string FailStatusTextValue {
            get { return (string)GetValue(FailStatusTextValueProperty); }
            set {
                SetValue(FailStatusTextValueProperty, value);
                OnPropertyChanged(nameof(FailStatusTextValue));
            }
        }

        public Brush PassForeground {
            get { return (Brush)GetValue(PassForegroundProperty); }
            set {
                SetValue(PassForegroundProperty, value);
                OnPropertyChanged(nameof(PassForeground));
            }
        }

        public bool OverrideForeground {
            get { return (bool)GetValue(OverrideForegroundProperty); }
            set { SetValue(OverrideForegroundProperty, value); }
        }

        private static void OnForegroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d == null || !(bool)d.GetValue(OverrideForegroundProperty))
                return;

            var brush = (Brush)e.NewValue;
            // The as cast leaves sText null for any object that is not a StatusText, in which case
            // nothing is changed.
            var sText = d as StatusText;

            if (sText != null) {
                sText.statusText.Foreground = brush;
                sText.failStatusText.Foreground = brush;
            }
        }

        private void Image_SourceUpdated(object sender, DataTransferEventArgs e) {

        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when something has subscribed; with no handlers the call
        /// does nothing.
        /// </summary>
        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
