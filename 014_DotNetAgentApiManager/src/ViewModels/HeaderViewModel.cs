/*
 * Backs the application header by exposing one instance of each command for binding. All twelve
 * are created when the object is built, and their private setters keep the same objects for its
 * whole life.
 */
using System.Windows.Input;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Common;

namespace DotNetAgent.Api.Manager.ViewModels
{
    public class HeaderViewModel : NotifyPropertyBase
    {
        #region Constructor

        public HeaderViewModel():base()
        {
            Initialize();
        }
        #endregion




        /// <summary>
        /// Runs once from the constructor, so every command property is non-null before any binding
        /// reads it.
        /// </summary>
        private void Initialize()
        {
            LoadCommand = new LoadCommand();
            ExitCommand = new ExitCommand();
            LoadXmlCommand = new LoadXmlCommand();
            UndoLoadXmlCommand = new UndoLoadXmlCommand();
            ResetCommand = new ResetCommand();
            ExpandCollapseCommand = new ExpandCollapseCommand();
            RefreshCommand = new RefreshCommand();
            ProcessCommand = new ProcessCommand();
            ViewDataCommand = new ViewDataCommand();
            HelpDocCommand = new HelpDocCommand();
            HelpOnlineCommand = new HelpOnlineCommand();
            RecycleAppPoolCommand = new RecycleAppPoolCommand();
        }

        /// <summary>
        /// The properties are typed as ICommand, so bindings depend only on Execute and CanExecute
        /// and not on the concrete command classes.
        /// </summary>
        public ICommand LoadCommand { get; private set; }

        public ICommand LoadXmlCommand { get; private set; }
        public ICommand UndoLoadXmlCommand { get; private set; }


        public ICommand ExitCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }
        public ICommand ExpandCollapseCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand ProcessCommand { get; private set; }
        public ICommand ViewDataCommand { get; private set; }
        public ICommand HelpDocCommand { get; private set; }
        public ICommand HelpOnlineCommand { get; private set; }
        public ICommand RecycleAppPoolCommand { get; private set; }


    }
}
