/*
 * Wraps a pair of delegates as a WPF ICommand. Execute forwards its parameter to the action and
 * CanExecute asks the predicate. Change notifications come from CommandManager.RequerySuggested
 * rather than being raised by the command itself.
 */
using System;
using System.Windows.Input;

namespace DotNetAgent.SettingsUI.Commands
{
    public class DelegateCommand : ICommand
    {
        private Action<Object> executeAction;
        private Predicate<Object> canExecuteAction;

        public DelegateCommand(Action<Object> executeAction, Predicate<Object> canExecuteAction)
        {
            this.canExecuteAction = canExecuteAction;
            this.executeAction = executeAction;
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command reports itself as never executable, so bound
            // controls stay disabled. Pass a predicate that returns true for an always-enabled
            // command.
            if (canExecuteAction != null)
            {
                return canExecuteAction(parameter);
            }
            return false;
        }

        /// <summary>
        /// Tied to CommandManager.RequerySuggested, so bound controls recheck CanExecute when commands are requeried.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            if (executeAction != null)
            {
                executeAction(parameter);
            }
        }
    }
}
