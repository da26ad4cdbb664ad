/*
 * Adapts a pair of delegates to WPF's ICommand so view models can bind actions to controls.
 * Execute calls the action and CanExecute asks the predicate.
 */
using System;
using System.Windows.Input;


namespace DotNetAgent.HealthMonitor.Commands
{
    public class DelegateCommand :ICommand
    {

        #region Public Properties

        /// <summary>
        /// Nothing in this class raises this event.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        #endregion

        #region Constructors
        public DelegateCommand(Action<object> executeAction, Predicate<object> canExecuteAction)
        {
            this.canExecuteAction = canExecuteAction;
            this.executeAction = executeAction;
        }

        #endregion

      
        #region Public methods

        public bool CanExecute(object parameter)
        {
            // A null predicate makes CanExecute false, so a command built without one stays
            // disabled.
            return (canExecuteAction != null) && canExecuteAction(parameter);
        }

        public void Execute(object parameter)
        {
            if (executeAction != null)
            {
                executeAction(parameter);
            }
        }
        #endregion

        #region Private members
        private Action<object> executeAction = null;
        private Predicate<object> canExecuteAction = null;
        #endregion

    }
}
