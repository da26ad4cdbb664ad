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

        /// <summary>
        /// With no predicate the command can never run, even though an execute action is set.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (canExecuteAction != null)
            {
                return canExecuteAction(parameter);
            }
            return false;
        }

        /// <summary>
        /// Never raised, so bound controls check CanExecute only when they decide to.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (executeAction != null)
            {
                executeAction(parameter);
            }
        }
    }
}
