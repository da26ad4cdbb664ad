/*
 * Notification view model for weaver results, holding a message, a command for the view to bind,
 * and optionally the weaver's output, all set at construction. Its NotifyType is always Weaver, so
 * NotifyDataTemplateSelector gives it weaverTemplate.
 */
namespace DotNetAgent.Api.Manager.ViewModels
{
    #region imports

    using Enums;
    using System.Windows.Input;

    #endregion

    public class WeaverViewModel : NotifyViewModel
    {
        #region constructor

        public WeaverViewModel(string message, ICommand delegateCommand)
        {
            Message = message;
            DelegateCommand = delegateCommand;
        }

        /// <summary>
        /// Chains to the two-argument constructor; when the shorter constructor is used,
        /// WeaverOutput stays null.
        /// </summary>
        public WeaverViewModel(string message, ICommand delegateCommand, string weaverOutput)
            : this(message, delegateCommand)
        {
            WeaverOutput = weaverOutput;
        }

        #endregion

        #region public properties

        public ICommand DelegateCommand { get; private set; }

        public string Message { get; private set; }

        public string WeaverOutput { get; private set; }

        public override NotifyType NotifyType
        {
            get { return NotifyType.Weaver; }
        }

        #endregion
    }
}
