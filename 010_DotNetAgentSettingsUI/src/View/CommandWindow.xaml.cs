using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;

namespace DotNetAgent.SettingsUI.View
{
    /// <summary>
    /// Interaction logic for CommandWindow.xaml
    /// </summary>
    public partial class CommandWindow : Window
    {
        /// <summary>
        /// The command to be executed
        /// </summary>
        private ICommand command;

        /// <summary>
        /// The parameter to pass to command.Execute()
        /// </summary>
        private object parameter;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandWindow" /> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="parameter">The parameter.</param>
        public CommandWindow(ICommand command, object parameter)
        {
            this.InitializeComponent();
            this.command = command;
            this.parameter = parameter;
            // The command runs on activation, not in the constructor, so the window is on screen
            // before work starts.
            this.Activated += this.CommandWindow_Activated;
        }

        /// <summary>
        /// Handles the Activated event of the CommandWindow control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        void CommandWindow_Activated(object sender, EventArgs e)
        {
            this.Activated -= this.CommandWindow_Activated;

            // Background priority queues ExecuteCommand behind rendering and input, so the window
            // paints before a command that holds the UI thread runs.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(this.ExecuteCommand));
        }

        /// <summary>
        /// Executes the command if it can be executed and closes the window.
        /// </summary>
        private void ExecuteCommand()
        {
            // A null command or one whose CanExecute is false is skipped.
            if (this.command != null && this.command.CanExecute(this.parameter))
            {
                this.command.Execute(this.parameter);
            }

            // Closes after the command returns, and also when it was skipped; an exception from
            // Execute leaves the window open.
            this.Close();
        }

        /// <summary>
        /// Raises the <see cref="System.Windows.Window.Activated"/> event.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
        }
    }
}
