/*
 * Application object and entry point for the settings tool. Main lets only one instance per
 * process bitness run, and shows any exception that escapes as a message box. At startup every
 * TextBox gets select-all on focus; the startup handler then sets up log4net logging, merges the
 * language strings and chooses the first window to open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading;
using System.Windows.Markup;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.SettingsUI.Model;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using DotNetAgent.Util;
using DotNetAgent.Config;
using System.Windows.Controls;

namespace DotNetAgent.SettingsUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        //Resource Dictionary  
        ResourceDictionary currentLangDictionary;

        private const String DEFAULTCONFIGKEY = "default";
        [STAThread]
        public static void Main(string[] args)
        {
            bool createdNew;
            // The suffix is "64" when IntPtr.Size is 8 and "32" otherwise, so a 64-bit and a
            // 32-bit copy use different mutexes.
            string mutexName = string.Format("AgentSettingsMutex{0}", IntPtr.Size == 8 ? "64" : "32");
            // Because initial ownership is requested, createdNew is true only in the first process
            // that creates the mutex; a later launch skips the app and Main returns.
            Mutex mutex = new Mutex(true, mutexName, out createdNew);
            if(createdNew)
            {
                try
                {
                    App app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception ex)
                {
                    string errorMsg = GetInnerExceptions(ex);
                    MessageBox.Show(errorMsg, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Keeps the mutex reachable until Main ends so garbage collection cannot release it
            // while the app runs.
            GC.KeepAlive(mutex);
        }

        /// <summary>
        /// Joins the exception chain outermost message first and appends only the innermost stack
        /// trace. For example, A wrapping B gives A's message, then B's message, then B's stack
        /// trace, with no separators.
        /// </summary>
        private static string GetInnerExceptions(Exception e)
        {
            if (e == null) return string.Empty;
            string errorMessage = e.Message + GetInnerExceptions(e.InnerException);
            if (e.InnerException == null)
            {
                errorMessage += e.StackTrace;
            }
            return errorMessage;
        }

        public void SetLanguageDictionary(string culture = null)
        {
            ResourceDictionary dictionary = new ResourceDictionary();
            // When no culture is given, the current thread culture is used; any culture, en-US
            // included, loads the same en-US string file.
            if (string.IsNullOrEmpty(culture))
                culture = Thread.CurrentThread.CurrentCulture.ToString();
            switch (culture)
            {
                case "en-US":
                    dictionary.Source = new Uri("..\\Resources\\StringResources.en-US.xaml", UriKind.Relative);
                    break;
                default:
                    dictionary.Source = new Uri("..\\Resources\\StringResources.en-US.xaml", UriKind.Relative);
                    break;
            }
            // Removes the dictionary merged by the previous call before adding the new one, so
            // repeated calls do not stack language dictionaries.
            Resources.MergedDictionaries.Remove(currentLangDictionary);
            Resources.MergedDictionaries.Add(dictionary);
            this.currentLangDictionary = dictionary;

        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // A class handler covers every TextBox in the application and is registered before
            // base.OnStartup raises Startup.
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            
            base.OnStartup(e);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            currentLangDictionary = null;
            // Logging is initialized and configured before anything else in startup runs.
            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);
            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, new LogConfigModel());
            SetLanguageDictionary();   
            // Chooses which window opens first: ConfigWindow when this check passes, otherwise
            // DefaultConfigWindow.
            if (AgentUtility.IsCalteRioAvailable())
            {
                this.StartupUri = new Uri("ConfigWindow.xaml", UriKind.Relative);
            }
            else
            {
                this.StartupUri = new Uri("DefaultConfigWindow.xaml", UriKind.Relative);
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox)
                (sender as TextBox).SelectAll();
        }

        
    }
}
