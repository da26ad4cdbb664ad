/*
 * Starts the health monitor as one instance per process bitness and sets up logging. Main holds a
 * named mutex and runs the App only if this process created it. OnStartup then configures the log
 * folder, and either lets the UI start or, given arguments, runs a command and shuts down.
 * Failures thrown while the App is built or run appear in a message box.
 */
using DotNetAgent.HealthMonitor.Util;
using DotNetAgent.HealthMonitor.Model;
using DotNetAgent.Util;
using System;
using System.IO;
using System.Threading;
using System.Windows;


namespace DotNetAgent.HealthMonitor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    /// 
    public partial class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool createdNew = false;
            // IntPtr.Size is 8 in a 64-bit process, so 32-bit and 64-bit copies use different
            // mutex names and can run side by side.
            string mutexName = string.Format("APMHealthMonitorMutex{0}", IntPtr.Size == 8 ? "64" : "32");
            Mutex appExclusionMutex = new Mutex(true, mutexName, out createdNew);

            // A second copy of the same bitness finds the mutex already existing, gets createdNew
            // false, and leaves Main without showing anything.
            if (createdNew)
            {
                try
                {
                    App app = new App();

                    app.InitializeComponent();
                    app.Run();
                }
                catch (Exception ex)
                {
                    string message = GetInnerExceptions(ex);
                    MessageBox.Show(message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Keeps the mutex reachable until Main returns, so it is not collected and its name
            // released while the app is still running.
            GC.KeepAlive(appExclusionMutex);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Any failure here, such as an unreadable conf file, is swallowed so the app still
            // starts, possibly with logging left unconfigured.
            try
            {
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetAgent");
                string logfilePath = Path.Combine(dataFolder, "AgentLogs");
                string apmConfFile = Path.Combine(dataFolder, Constants.CALTERIO_CONF_FILE);
                PropertyFileReader communicatorPropFile = PropertyFileReader.ReadFromFile(apmConfFile);
                string logDir = communicatorPropFile.GetStringProperty(Constants.LOG_DIR, string.Empty);
                if (!string.IsNullOrEmpty(logDir))
                {
                    logfilePath = logDir;
                }
                WelreRel.DotNetAgent.Logging.AgentLoggerBootStrapper.InitializeLogger(WelreRel.DotNetAgent.Logging.eLoggerFramework.log4net);
                WelreRel.DotNetAgent.Logging.AgentLoggerBootStrapper.ConfigureLogger(WelreRel.DotNetAgent.Logging.AgentLogger.Instance,
                                                                                          new AgentLoggerConfig(logfilePath),
                                                                                          new AgentLogConfig(string.Empty));
            }
            catch
            {

            }
            base.OnStartup(e);

            if (e.Args.Length == 0)
            {
                return;
            }

            try
            {
                CommandLineUtil.HandleCommand(e.Args);
            }
            catch
            {
            }
            finally
            {
                // Shutdown sits in finally, so a command-line run ends the app even when
                // HandleCommand throws.
                this.Shutdown();
            }
        }

        private static string GetInnerExceptions(Exception e)
        {
            if (null == e)
            {
                return String.Empty;
            }

            // Recurses down InnerException. For A wrapping B the result is A.Message + B.Message +
            // B.StackTrace, joined with no separator, so only the innermost stack trace is kept.
            string message = e.Message + GetInnerExceptions(e.InnerException);
            if (null == e.InnerException)
            {
                message += e.StackTrace;
            }

            return message;
        }

    }
}
