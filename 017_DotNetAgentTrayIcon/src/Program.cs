/*
 * Starts a Windows Forms notification-area icon whose context menu launches the agent's companion
 * tools. Main configures logging, reads the optional command-line arguments and passes them, with
 * the install folder, to LaunchTrayIcon. Each menu item stores what it needs in its Tag, either a
 * path or a product code, and the shared click handlers read it back from the sender.
 * LaunchTrayIcon then blocks in the message loop until Application.Exit is called. Main catches
 * and logs any exception thrown during setup.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.TrayIcon
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Runs first so that the Debug calls below, and the error in the catch, go through
                // the configured logger.
                AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, LoggerConfig.AgentLoggerConfig.Instance, new LoggerConfig.AgentLogConfig());

                bool isNotifyBalloon = false;
                string productCode = string.Empty;
                // Arguments are compared trimmed and lowercased. With args " NOTIFY" and " P1 ",
                // the balloon is enabled and productCode becomes "p1". A product code is read only
                // when exactly two arguments are given, whatever the first one is.
                if (args.Length >= 1 && args[0].ToLower().Trim() == "notify")
                {
                    isNotifyBalloon = true;
                }
                if (args.Length == 2 && !string.IsNullOrEmpty(args[1].Trim()))
                {
                    productCode = args[1].Trim().ToLower();
                }

                AgentLogger.Instance.Log.Debug("Tray Icon is Started.");

                // The install directory is the running executable's folder, and every menu
                // executable and image is resolved below it.
                string agentInstalledPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                LaunchTrayIcon(agentInstalledPath, isNotifyBalloon, productCode);

                // Reached only after LaunchTrayIcon returns, which happens once the message loop
                // has ended, not when the icon first appears.
                AgentLogger.Instance.Log.Debug("Tray Icon is created successfully.");
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        private static void LaunchTrayIcon(string agentInstalledPath, bool isNotifyBalloon, string productCode)
        {
            System.ComponentModel.IContainer trayContainer =  null;
            NotifyIcon notifyIcon = null;
            ContextMenuStrip contextMenuStrip = null;

            contextMenuStrip = new ContextMenuStrip();

            //Health Monitor
            string healthMonitorExePath = Path.Combine(agentInstalledPath, "HealthMonitor", "HealthMonitor.exe");
            // Image.FromFile throws if the image file is missing, so a missing icon aborts setup
            // before the tray appears, and Main logs the error.
            Image healthMonitorImage = Image.FromFile(Path.Combine(agentInstalledPath, "Images", "HealthMonitor.ico"));
            ToolStripMenuItem healthMonitorMenu = new ToolStripMenuItem("Health Monitor", healthMonitorImage);
            healthMonitorMenu.Name = "Health Monitor";
            healthMonitorMenu.Click += new EventHandler(OpenApplication);
            // The Tag carries the executable path that OpenApplication reads back. The next three
            // items follow the same pattern.
            healthMonitorMenu.Tag = healthMonitorExePath;
            contextMenuStrip.Items.Add(healthMonitorMenu);

            //Agent configuration
            string agentConfigExePath = Path.Combine(agentInstalledPath, "DotNetAgent", "DotNetAgent.SettingsUI.exe");
            Image agentConfigImage = Image.FromFile(Path.Combine(agentInstalledPath, "Images", "dot-net-edit.ico"));
            ToolStripMenuItem agentConfigMenu = new ToolStripMenuItem("Agent Configuration", agentConfigImage);
            agentConfigMenu.Click += new EventHandler(OpenApplication);
            agentConfigMenu.Tag = agentConfigExePath;
            contextMenuStrip.Items.Add(agentConfigMenu);

            //Bulk Installation
            string bulkinstallExePath = Path.Combine(agentInstalledPath, "BulkInstallTool", "DotNetAgent.BulkInstall.exe");
            Image bulkinstallImage = Image.FromFile(Path.Combine(agentInstalledPath, "Images", "BulkInstall.ico"));
            ToolStripMenuItem bulkinstallMenu = new ToolStripMenuItem("Bulk Installation", bulkinstallImage);
            bulkinstallMenu.Click += new EventHandler(OpenApplication);
            bulkinstallMenu.Tag = bulkinstallExePath;
            contextMenuStrip.Items.Add(bulkinstallMenu);

            //Custom Instrumentation
            string apiManagerExePath = Path.Combine(agentInstalledPath, "AgentApi", "DotNetAgent.Api.Manager.exe");
            Image apiManagerImage = Image.FromFile(Path.Combine(agentInstalledPath, "Images", "ApiManager.ico"));
            ToolStripMenuItem apiManagerMenu = new ToolStripMenuItem("Custom Instrumentation", apiManagerImage);
            apiManagerMenu.Click += new EventHandler(OpenApplication);
            apiManagerMenu.Tag = apiManagerExePath;
            contextMenuStrip.Items.Add(apiManagerMenu);

            //Horizontal Line Separator
            contextMenuStrip.Items.Add(new ToolStripSeparator());

            //Uninstall Agent
            if (!string.IsNullOrEmpty(productCode))
            {
                Image uninstallAgentImage = Image.FromFile(Path.Combine(agentInstalledPath, "Images", "dot-net-uninstall.ico"));
                ToolStripMenuItem uninstallAgentMenu = new ToolStripMenuItem("Uninstall APM Insight .NET Agent", uninstallAgentImage);
                uninstallAgentMenu.Click += new EventHandler(UninstallAgent);
                uninstallAgentMenu.Tag = productCode;
                contextMenuStrip.Items.Add(uninstallAgentMenu);
            }

            //Horizontal Line Separator
            contextMenuStrip.Items.Add(new ToolStripSeparator());

            //Exit Tray
            ToolStripMenuItem exitTrayMenu = new ToolStripMenuItem("Exit");
            exitTrayMenu.Name = "Exit";
            exitTrayMenu.Click += new EventHandler(ExitTray);
            contextMenuStrip.Items.Add(exitTrayMenu);

            string iconPath = Path.Combine(agentInstalledPath, "Images", "AgentTrayIcon.ico");
            Icon trayIcon = new Icon(iconPath, 16, 16);

            trayContainer = new System.ComponentModel.Container();
            notifyIcon = new NotifyIcon(trayContainer);
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            notifyIcon.Icon = trayIcon;
            notifyIcon.Visible = true;
            notifyIcon.Text = "APM Insight .NET Agent";
            notifyIcon.MouseDoubleClick += new MouseEventHandler(M_NotifyIcon_MouseDoubleClick);
            // A double-click opens the same Health Monitor executable as the first menu item, read
            // from this Tag.
            notifyIcon.Tag = healthMonitorExePath;

            if (isNotifyBalloon)
            {
                notifyIcon.ShowBalloonTip(200, "APM Insight .NET Agent", "Agent Installed Successfully.", ToolTipIcon.Info);
            }

            // Runs a message loop with no main form. It blocks until ExitTray or a successful
            // UninstallAgent calls Application.Exit, and this loop is what keeps the icon alive.
            Application.Run();
            // Taken out of the tray here, not by its finalizer at exit (Mono's container does not hold it).
            notifyIcon.Dispose();
            trayContainer.Dispose();
        }

        static void M_NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            string exePath = ((NotifyIcon)sender).Tag.ToString();
            // A missing executable is ignored silently: nothing starts and nothing is logged.
            // OpenApplication behaves the same way.
            if (File.Exists(exePath))
                Process.Start(exePath);
        }

        static void OpenApplication(object sender, EventArgs e)
        {
            // Shared by all four tool menu items, so which program starts depends only on the
            // clicked item's Tag.
            string exePath = ((ToolStripMenuItem)sender).Tag.ToString();
            if (File.Exists(exePath))
                Process.Start(exePath);
        }

        static void UninstallAgent(object sender, EventArgs e)
        {
            string productCode = ((ToolStripMenuItem)sender).Tag.ToString();
            if (!string.IsNullOrEmpty(productCode))
            {
                // msiexec with /x removes the installed product with that code, for example "/x
                // p1".
                string arguments = "/x " + productCode;
                try
                {
                    // Shell execution lets Windows show an elevation prompt for msiexec.
                    ProcessStartInfo startInfo = new ProcessStartInfo() { FileName = "msiexec.exe", Arguments = arguments, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal };
                    Process.Start(startInfo);
                    // The tray closes only once msiexec has started. If starting fails, the catch
                    // warns the user and the tray keeps running.
                    Application.Exit();
                }
                catch
                {
                    //run exception has occurred probably because user has selected NO to allow UAC prompt
                    MessageBox.Show("Failed to uninstall. Try using Program and Features to remove the product.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        static void ExitTray(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Debug("Tray Icon exited by user."); 
            // Ending the loop returns control to LaunchTrayIcon, which then disposes the icon and
            // its container.
            Application.Exit();
        }
    }
}
