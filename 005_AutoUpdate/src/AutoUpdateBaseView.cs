/*
 * Turns a key/value argument list into the settings that a subclass's Initialize override
 * receives, and reports progress through events: every status event carries lastKnownError as
 * update.status=N, and the error events first store the message that GetExceptionMessage returns.
 * The static helpers start a program, optionally waiting for its output and exit code, and unpack
 * a zip archive; both turn failures into a return value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace AutoUpdate
{
    // Common part of the update views: the controller, the last error, the events the update services listen to,
    // the update arguments and the process and zip helpers.
    public abstract class AutoUpdateBaseView
    {
        public event EventHandler DownloadCompleted;
        public event EventHandler UpdateCompleted;
        public event EventHandler<LogEventArgs> LogEvent;

        protected IUpdateApplicationController controller;
        /// <summary>
        /// lastKnownError is only read here, into the status events, so subclasses must set it
        /// before raising them; exceptionInfo is written by the error events.
        /// </summary>
        protected int lastKnownError;
        protected string exceptionInfo;

        public int GetLastError()
        {
            return lastKnownError;
        }

        public string GetExceptionMessage()
        {
            return exceptionInfo;
        }

        protected virtual void Initialize(Dictionary<string, string> args)
        {
            string uri = "";
            string productCode = "";
            string appVersion = "";
            // The installer file name used when the arguments give no filename.
            string fileName = "newAgent.msi";
            string commandLineParams = "";
            string serviceName = "";
            string method = "";
            string jsonData = "";
            string proxyConfig = "";
            bool isDebug = false;
            if (args != null && args.Count > 0)
            {
                foreach (string key in args.Keys)
                {
                    // Only keys are matched without regard to case; values pass through unchanged.
                    // Keys differing only in case, such as Uri and URI, land on the same setting
                    // and the one enumerated last wins; unknown keys are ignored.
                    string lowerkey = key.ToLower();
                    string lowervalue = args[key];
                    switch (lowerkey)
                    {
                        case "uri":
                            uri = lowervalue;
                            break;
                        case "pcode":
                            productCode = lowervalue;
                            break;
                        case "version":
                            appVersion = lowervalue;
                            break;
                        case "filename":
                            fileName = lowervalue;
                            break;
                        case "params":
                            commandLineParams = lowervalue;
                            break;
                        case "servicename":
                            serviceName = lowervalue;
                            break;
                        case "method":
                            method = lowervalue;
                            break;
                        case "uridata":
                            jsonData = lowervalue;
                            break;
                        case "proxy.config":
                            proxyConfig = lowervalue;
                            break;
                        case "debug.enabled":
                            // Convert.ToBoolean accepts true or false in any case and gives false
                            // for null; any other text throws FormatException, which falls back to
                            // false.
                            try
                            {
                                isDebug = Convert.ToBoolean(lowervalue);
                            }
                            catch (Exception)
                            {
                                isDebug = false;
                            }
                            break;
                    }
                }
            }
            Initialize(productCode, uri, appVersion, fileName, commandLineParams, serviceName, method, jsonData, isDebug, proxyConfig);
        }

        /// <summary>
        /// Does nothing here; subclasses override it to keep the settings the dictionary overload
        /// parses.
        /// </summary>
        protected virtual void Initialize(string productCode, string uri, string appVersion, string fileName, string commandLineParams = "",
            string serviceName = "", string method = "", string jsonData = "", bool isDebug = false, string proxyconfig = "")
        {
        }

        protected void LogEventInfo(string eventInfo, EventLogType type = EventLogType.Information)
        {
            if (LogEvent != null)
                LogEvent(this, new LogEventArgs(eventInfo, type));

            // The console line starts with a line break, then the local time in general format,
            // the type and the text, separated by tabs.
            Console.WriteLine("{3}{0:G}\t{1}\t{2}", DateTime.Now, type, eventInfo, Environment.NewLine);
        }

        protected void RaiseDownloadCompletedEvent()
        {
            // With lastKnownError 3 the listeners get the text update.status=3.
            if (DownloadCompleted != null)
                DownloadCompleted(this, new InfoEventArgs(string.Format("update.status={0}", lastKnownError)));
        }

        protected void RaiseUpdateEvent()
        {
            if (UpdateCompleted != null)
                UpdateCompleted(this, new InfoEventArgs(string.Format("update.status={0}", lastKnownError)));
        }

        // A failed download ends the download: the listeners read the error from GetLastError/GetExceptionMessage.
        protected void RaiseDownloadErrorEvent(UpdateApplicationErrorEventArgs e)
        {
            // The message is stored before the event is raised so that listeners calling
            // GetExceptionMessage already see it.
            exceptionInfo = e.EventMessage;
            LogEventInfo(string.Format("Download failed: {0}", e.EventMessage), EventLogType.Error);
            RaiseDownloadCompletedEvent();
        }

        protected void RaiseErrorEvent(UpdateApplicationErrorEventArgs e)
        {
            exceptionInfo = e.EventMessage;
            LogEventInfo(string.Format("Update failed: {0}", e.EventMessage), EventLogType.Error);
            RaiseUpdateEvent();
        }

        /// <summary>
        /// Runs a program; with bWaitForExit the result is its exit code and output holds what it wrote,
        /// otherwise 0 once it started. 1 if it could not be started.
        /// </summary>
        public static int LaunchExe(string exeName, string commandArgs, string workingDirectory, out string output, bool bHidden = true, bool bWaitForExit = false)
        {
            output = string.Empty;
            try
            {
                // UseShellExecute must be false for standard output to be redirected, and output
                // is redirected only when the call waits to read it.
                var psi = new ProcessStartInfo(exeName, commandArgs)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = bHidden,
                    WindowStyle = bHidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                    RedirectStandardOutput = bWaitForExit
                };
                Console.WriteLine("Starting : {0} in {1} with {2} as command args", exeName, workingDirectory, commandArgs);
                Process proc = Process.Start(psi);
                if (!bWaitForExit)
                    return 0;
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe, which would leave both processes waiting.
                output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch (Exception ex)
            {
                // Start failures and read failures both land here, with the exception message as
                // output.
                output = ex.Message;
                return 1;
            }
        }

        // Unpacks the archive into the folder, replacing files that are there.
        public static bool ExtractZip(string zipPath, string destination)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.Combine(destination, entry.FullName);
                        // Creates the entry's folder first, since ExtractToFile needs it to exist.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Entries with an empty Name are folders, which the line above already
                        // created.
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(path, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Files extracted before the failure stay in the destination.
                Console.WriteLine(ex);
                return false;
            }
        }
    }
}
