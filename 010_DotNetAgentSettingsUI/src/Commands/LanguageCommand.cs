/*
 * ICommand that switches the application's language by passing its string parameter to
 * App.SetLanguageDictionary. It is enabled only while an App is known and the parameter is a
 * string.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DotNetAgent.SettingsUI.Commands
{
    public class LanguageCommand : ICommand
    {
        private App currentApplication;

        public LanguageCommand(App currentApplication)
        {
            this.currentApplication = currentApplication;
        }

        public LanguageCommand()
        {
            // Gives null when there is no current application or it is not an App, which leaves
            // the command disabled.
            this.currentApplication = Application.Current as App;
        }

        public bool CanExecute(object parameter)
        {
            return (this.currentApplication != null && parameter is string);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            this.currentApplication.SetLanguageDictionary(parameter as string);
        }
    }
}
