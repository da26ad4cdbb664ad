/*
 * Serves as the ICommand base that is always executable; subclasses override Execute, and only
 * this base Execute raises CanExecuteChanged.
 */
namespace DotNetAgent.BulkInstall.Commands
{
    using System;
    using System.Windows.Input;

    public class BaseCommand : ICommand
    {
        #region ICommand Members

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        {
            // The null check skips raising the event when nothing is subscribed.
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
