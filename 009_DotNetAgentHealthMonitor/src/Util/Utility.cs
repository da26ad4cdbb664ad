/*
 * Static helpers for a desktop health monitor of a .NET profiling agent. They locate the profiler
 * DLL and register or unregister it through regsvr32, restart IIS or a Windows service, and build
 * or restore zip archives of agent files. The archive methods copy files into the TempDataPath
 * folder, zip it or read from it, and delete it in a finally block. Restoring also writes machine
 * environment variables and per-service registry Environment values, so that matched services load
 * the profiler. Progress goes to optional view-model counters, and most failures are logged
 * through LogData or the agent logger instead of being thrown.
 */
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using HealthMonitor.Util;
using HealthMonitor.Util.Zip;
using JSONAdaptor;
using DotNetAgent.HealthMonitor.ViewModel;
using System.Collections.Concurrent;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;

namespace DotNetAgent.HealthMonitor.Util
{
    /// <summary>
    /// Every member is static; the only shared state is the constants and the read-only dataCentres
    /// table.
    /// </summary>
    public class Utility
    {

        /// <summary>
        /// Names the subfolder that GetProfilerPath adds for the 64-bit profiler build.
        /// </summary>
        public const string X64 = "x64";
        public const string X86 = "x86";

        /// <summary>
        /// Used both in the install-path layout and as the target file name when the DLL is copied
        /// into a system folder.
        /// </summary>
        public const string PROFILER_DLL = "ClrProfilerAgent.dll";

        public const string DOTNETAGENT = "DotNetAgent";

        /// <summary>
        /// Name of a machine-level environment variable holding the agent install root.
        /// GetProfilerPath and the zip methods read it, and the zip methods treat a missing folder
        /// as nothing to copy.
        /// </summary>
        public const string SITE24X7_APM_INSTALL_PATH = "SITE24X7_APM_INSTALL_PATH";
        public const string REGSVR32_EXE = "regsvr32.exe";

        /// <summary>
        /// Relative registry path; a service name is appended to reach that service's key, as in
        /// SetServiceRegistryEnvironment and GetImagePath.
        /// </summary>
        public const string SERVICES = @"System\CurrentControlSet\services\";

        /// <summary>
        /// Registry value name written under a service key; UpdateProfilerRegistry reads and
        /// rewrites it as a multi-string list.
        /// </summary>
        private const string ENVIRONMENT = "Environment";

        /// <summary>
        /// Per-user staging folder under roaming AppData. The diagnostic, backup and restore
        /// methods each fill it and then delete it recursively, so two of them running at once
        /// would share and remove the same folder.
        /// </summary>
        public static string TempDataPath
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HealthMonitor");
            }
        }

        /// <summary>
        /// Lookup from a lower-case license-key prefix to a regional host. Keys are lower case
        /// because GetSite24x7DataCentreHost lower-cases the key before looking it up. Nothing in
        /// this class writes to the table after construction.
        /// </summary>
        private static readonly IDictionary<string, string> dataCentres = new ConcurrentDictionary<string, string>(
            new Dictionary<string,string>
            {
            { "aa", "plusinsight.localsite24x7.com" },
            { "ab", "plusinsight.localsite24x7.com" },
            { "us", "plusinsight.site24x7.com" },
            { "eu", "plusinsight.site24x7.eu" },
            { "cn", "plusinsight.site24x7.cn" },
            { "in", "plusinsight.site24x7.in" },
            { "au", "plusinsight.site24x7.net.au" },
            { "jp", "plusinsight.site24x7.jp" },
            { "ca", "plusinsight.site24x7.ca" },
            { "uk", "plusinsight.site24x7.uk" },
            { "sa", "plusinsight.site24x7.sa" },
            { "sg", "plusinsight.site24x7.sg" },
            { "in_hd", "hdplusinsight.site24x7.in" },
            { "gd", "gdplusinsight.site24x7.com" },
            });

        /// <summary>
        /// Builds the profiler DLL path from the install root. With x64 true the result is
        /// &lt;root&gt;\DotNetAgent\x64\ClrProfilerAgent.dll, otherwise
        /// &lt;root&gt;\DotNetAgent\ClrProfilerAgent.dll. If the machine variable is unset,
        /// systemDrive is null and Path.Combine throws ArgumentNullException.
        /// </summary>
        public static string GetProfilerPath(bool x64 = true)
        {
            string systemDrive = System.Environment.GetEnvironmentVariable(SITE24X7_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine);
            string fileName = DOTNETAGENT + System.IO.Path.DirectorySeparatorChar + PROFILER_DLL;
            if (x64)
            {
                fileName = DOTNETAGENT + System.IO.Path.DirectorySeparatorChar + X64 + System.IO.Path.DirectorySeparatorChar + PROFILER_DLL;
            }

            return System.IO.Path.Combine(systemDrive, fileName);
        }


        /// <summary>
        /// Joins windir with a trailing backslash so that Path.Combine in GetRegSvrPath adds no
        /// second separator. If windir is unset, the string concatenation yields just "\Syswow64\".
        /// </summary>
        public static string Syswow64Path
        {
            get
            {
                string windir = System.Environment.GetEnvironmentVariable("windir");

                return windir + @"\Syswow64\";
            }
        }

        public static string System32Path
        {
            get
            {
                string windir = System.Environment.GetEnvironmentVariable("windir");

                return windir + @"\system32\";
            }
        }


        /// <summary>
        /// Shows a Yes/No box and returns true only when the user picks Yes; closing the box any
        /// other way gives false.
        /// </summary>
        public static bool ShowMessage(string message, string caption)
        {

            MessageBoxButton button = MessageBoxButton.YesNo;
            MessageBoxImage icon = MessageBoxImage.Asterisk;

            MessageBoxResult result = System.Windows.MessageBox.Show(message, caption, button, icon);

            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Stops IIS and then starts it, waiting for each iisreset run to exit so that the start
        /// never overlaps the stop.
        /// </summary>
        public static void ResetIIS()
        {
            Process process = System.Diagnostics.Process.Start(new ProcessStartInfo("iisreset", "-stop"));
            process.WaitForExit();

            Process process2 = System.Diagnostics.Process.Start(new ProcessStartInfo("iisreset", "-start"));
            process2.WaitForExit();
        }

        /// <summary>
        /// Calls Stop only when the service is running or starting; a service already stopping or
        /// stopped goes straight to the wait.
        /// </summary>
        public static void RestartWindowsService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
            {
                sc.Stop();
            }

            // WaitForStatus has no timeout here, so the call blocks until the service reports
            // Stopped, and only then issues Start.
            sc.WaitForStatus(ServiceControllerStatus.Stopped);
            sc.Start();
        }

        /// <summary>
        /// The copy is always named ClrProfilerAgent.dll in systemPath and overwrites any existing
        /// file. A missing source file does nothing and raises no error.
        /// </summary>
        public static void CopyProfilerToSystemPath(string profilerPath, string systemPath)
        {
            string target = System.IO.Path.Combine(systemPath, PROFILER_DLL);

            if (File.Exists(profilerPath))
            {
               File.Copy(profilerPath, target, true);
            }
        }
        /// <summary>
        /// Quotes the DLL path so paths with spaces reach regsvr32 as a single argument; -u
        /// unregisters and -s suppresses regsvr32's dialogs.
        /// </summary>
        public static void UnRegisterProfiler(bool x64 = true)
        {
            string profilerDLLPath = GetProfilerPath(x64);

            string regCommand = "-u -s " + "\"" + profilerDLLPath + "\"";

            RegisterDLL(regCommand, x64);
        }

        /// <summary>
        /// A null or empty path falls back to the default install location for the chosen bitness.
        /// </summary>
        public static void RegisterProfiler(string profilerDLLPath, bool x64 = true)
        {
            if (string.IsNullOrEmpty(profilerDLLPath))
            {
                profilerDLLPath = GetProfilerPath(x64);
            }

            string regCommand = " -s " + "\"" + profilerDLLPath + "\"";

            RegisterDLL(regCommand, x64);
        }

        /// <summary>
        /// Runs regsvr32 with no console window and blocks until it exits. The exit code is not
        /// read, so a failed registration is not reported to the caller.
        /// </summary>
        private static void RegisterDLL(string regCommand, bool x64 = true)
        {
            string regsrvPath = GetRegSvrPath(x64);

            ProcessStartInfo psi = new ProcessStartInfo(regsrvPath, regCommand);
            psi.CreateNoWindow = true;
            Process process = System.Diagnostics.Process.Start(psi);
            process.WaitForExit();
        }

        /// <summary>
        /// On a 64-bit OS the 32-bit regsvr32 lives in SysWOW64, so a 32-bit (x64 false)
        /// registration switches folders. On a 32-bit OS the System32 copy is used for both values.
        /// </summary>
        private static string GetRegSvrPath(bool x64 = true)
        {
            string windowsInstallDir = System32Path;
            if (ProcessUtility.Is64BitOperatingSystem && !x64)
            {
                windowsInstallDir = Syswow64Path;
            }

            return System.IO.Path.Combine(windowsInstallDir, REGSVR32_EXE);
        }

        /// <summary>
        /// Collects agent folders, Data Exporter conf and logs, custom logs, the Application event
        /// log, system info and install logs into TempDataPath, then zips that folder into
        /// saveFile. Progress moves from 10 to 90 in steps, and the finally block sets 100 even
        /// after an error. Errors are logged and shown in a message box, not rethrown.
        /// </summary>
        public static void MakeDiagnosticZipFile(MonitorsViewModel monitorsViewModel, string saveFile, bool includeEventLogs, bool includeServerAgentLogs,
            string logsDir,
            string platformPath,
            string dotnetAgentPath,
            string dotNetCoreAgentPath
        )
        {
            string CustomLogsFolder = "CustomLogs";
            // Runs before the try block, so a null logsDir or platformPath throws to the caller. A
            // logs folder outside platformPath counts as custom and is copied separately.
            bool isCustomLogsDir = !logsDir.Contains(platformPath);

            bool bIncludeEventLogs = includeEventLogs;

            try
            {
                // Staging targets inside TempDataPath; CopyFiles creates them on demand, so a
                // source that is missing leaves no empty folder behind.
                string dotNetAgentLogPath = Path.Combine(TempDataPath, DOTNETAGENT);
                string dotNetCoreAgentLogPath = Path.Combine(TempDataPath, "DotNetCoreAgent");
                string DataExporterLogs = Path.Combine(TempDataPath, "DataExporter", "logs");
                string DataExporterConf = Path.Combine(TempDataPath, "DataExporter", "conf");

                // The view model is optional; every progress update checks for null so the method
                // also runs without a UI.
                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 10;

                if (Directory.Exists(dotnetAgentPath))
                {
                    CopyFiles(dotnetAgentPath, dotNetAgentLogPath);

                    LogData("added : " + dotnetAgentPath);
                }

                if (Directory.Exists(dotNetCoreAgentPath))
                {
                    CopyFiles(dotNetCoreAgentPath, dotNetCoreAgentLogPath);

                    LogData("added : " + dotNetCoreAgentPath);
                }


                // Data Exporter files are looked up under a "Data Exporter" folder in the install
                // root and staged under a "DataExporter" folder in TempDataPath.
                string systemDrive = System.Environment.GetEnvironmentVariable(SITE24X7_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine);
                if (Directory.Exists(systemDrive))
                {
                    string dataExporterConfDir = Path.Combine(systemDrive, "Data Exporter", "conf");
                    string dataExporterLogsDir = Path.Combine(systemDrive, "Data Exporter", "logs");

                    if (Directory.Exists(dataExporterConfDir))
                    {
                        CopyFiles(dataExporterConfDir, DataExporterConf);

                        LogData("added : " + dataExporterConfDir);
                    }

                    if (Directory.Exists(dataExporterLogsDir))
                    {
                        CopyFiles(dataExporterLogsDir, DataExporterLogs);

                        LogData("added : " + dataExporterLogsDir);
                    }
                }

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 20;

                // Custom logs go inside the staged DotNetAgent folder as CustomLogs, so they sit
                // beside the agent files in the archive.
                if (isCustomLogsDir)
                {
                    CopyFiles(logsDir, Path.Combine(dotNetAgentLogPath, CustomLogsFolder));

                    LogData("added : " + logsDir);
                }

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 30;

                // ExportEventLogs writes the .evtx backup straight into TempDataPath, so the file
                // is zipped without a separate copy; an empty return only changes the log line.
                if (bIncludeEventLogs)
                {
                    string evtFilePath = ExportEventLogs("Application");
                    LogData("added : " + evtFilePath);
                }

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 40;

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 50;

                // ExportSystemInfo sets progress 52 to 58 itself, which fits between the 50 set
                // here and the 60 that follows.
                ExportSystemInfo(monitorsViewModel);

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 60;

                // install.log and apmUpdate.log are read from the Windows System folder and placed
                // at the root of TempDataPath.
                string instalLogPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.System), "install.log");

                LogData("checking : " + instalLogPath);

                if (File.Exists(instalLogPath))
                {
                    string logTarget = Path.Combine(TempDataPath, "install.log");

                    File.Copy(instalLogPath, logTarget, true);

                    LogData("added : " + logTarget);
                }

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 70;

                string updateLogPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.System), "apmUpdate.log");

                if (File.Exists(updateLogPath))
                {
                    string logTargetPath = Path.Combine(TempDataPath, "apmUpdate.log");

                    File.Copy(updateLogPath, logTargetPath, true);

                    LogData("added : " + logTargetPath);
                }

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 80;

                // The whole staging folder is zipped at once, so anything already in TempDataPath
                // is packed too.
                var zipper = new Zipper();
                zipper.ZipData.AddFolders(new string[] { TempDataPath });

                // Level and size limit are passed to Zipper as given; 10 * 1024 * 1024 is
                // 10,485,760 bytes.
                zipper.ZipData.Level = 5;
                zipper.ZipData.MaxArchiveSize = 10 * 1024 * 1024;
                zipper.ZipFiles(saveFile);

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 90;
            }
            catch (Exception exp)
            {
                LogData(exp.ToString(), EventLogEntryType.Error);
                MessageBox.Show(exp.Message, "Exception in creating diagnostics zip file",
                                MessageBoxButton.OK);
            }
            finally
            {
                // Deleting the staging folder in finally means a failed run leaves no partial
                // files for the next run to zip.
                if (Directory.Exists(TempDataPath))
                {
                    Directory.Delete(TempDataPath, true);
                }

                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 100;
            }
        }

        /// <summary>
        /// Backs up agent configuration into saveFile. It stages five named files, the .conf files
        /// of each agent subfolder (except AgentLogs and Monitors), AssemblyReader.xml and the
        /// AgentApi Data files under TempDataPath\DotNetAgent, then zips TempDataPath.
        /// RestoreConfigFiles expects this same layout after extraction.
        /// </summary>
        public static void MakeBackUpConfigFile(string saveFile, string dotnetAgentPath)
        {
            try
            {
                string dotNetAgentLogPath = Path.Combine(TempDataPath, DOTNETAGENT);
                if (!Directory.Exists(dotNetAgentLogPath))
                {
                    Directory.CreateDirectory(dotNetAgentLogPath);
                }

                if (Directory.Exists(dotnetAgentPath))
                {
                    // File.Copy throws if any of these five files is missing, which skips to the
                    // outer catch: the error is shown and no zip is written.
                    List<string> files = new List<string>()
                    {
                        "calterio.conf",
                        "appfilter.conf",
                        "standalone_appfilter.xml",
                        "windows_appfilter.conf",
                        "custom_instrumentation.json"
                    };

                    foreach (string file in files)
                    {
                        string sourcePath = Path.Combine(dotnetAgentPath, file);
                        string destPath = Path.Combine(dotNetAgentLogPath, file);
                        File.Copy(sourcePath, destPath, true);
                    }

                    try
                    {
                        // The subfolder pass has its own catch, so a failure here is logged and
                        // the AgentApi files and the zip are still produced.
                        foreach (string directoryPath in Directory.GetDirectories(dotnetAgentPath))
                        {
                            if (!directoryPath.EndsWith(@"\AgentLogs") && !directoryPath.EndsWith(@"\Monitors"))
                            {
                                DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);

                                string dirName = dirInfo.Name;

                                string destPath = Path.Combine(dotNetAgentLogPath, dirName);

                                if (!Directory.Exists(destPath))
                                {
                                    Directory.CreateDirectory(destPath);
                                }

                                // Only .conf files directly inside each subfolder are copied;
                                // deeper folders are not visited.
                                foreach (string configfilePath in Directory.GetFiles(directoryPath, "*.conf"))
                                {
                                    string fileName = Path.GetFileName(configfilePath);
                                    string destFilePath = Path.Combine(destPath, fileName);
                                    File.Copy(configfilePath, destFilePath, true);
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        LogData(exp.ToString(), EventLogEntryType.Error);
                    }
                }

                // AgentApi files come from the install root and are staged inside the DotNetAgent
                // folder, so restore finds them next to the agent files.
                string systemDrive = System.Environment.GetEnvironmentVariable(SITE24X7_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine);
                if (Directory.Exists(systemDrive))
                {
                    string assReaderDestFilePath = Path.Combine(systemDrive, "AgentApi", "AssemblyReader.xml");
                    if (File.Exists(assReaderDestFilePath))
                    {
                        string destPath = Path.Combine(dotNetAgentLogPath, "AssemblyReader.xml");
                        File.Copy(assReaderDestFilePath, destPath, true);
                    }

                    // Each Data file is copied in its own try, so one locked or unreadable file
                    // does not stop the rest.
                    string dataDestPath = Path.Combine(systemDrive, "AgentApi", "Data");
                    if (Directory.Exists(dataDestPath))
                    {
                        string destPath = Path.Combine(dotNetAgentLogPath, "Data");

                        Directory.CreateDirectory(destPath);

                        string[] files = Directory.GetFiles(dataDestPath);

                        foreach (string sourcePath in files)
                        {
                            try
                            {
                                string fileName = Path.GetFileName(sourcePath);
                                if (string.IsNullOrEmpty(fileName))
                                {
                                    continue;
                                }

                                string destFilePath = Path.Combine(destPath, fileName);
                                File.Copy(sourcePath, destFilePath, true);
                            }
                            catch (Exception exp)
                            {
                                LogData(exp.ToString(), EventLogEntryType.Error);
                            }
                        }
                    }
                }

                // Same zip settings as the diagnostics archive; the finally block then removes the
                // staging folder.
                var zipper = new Zipper();
                zipper.ZipData.AddFolders(new string[] { TempDataPath });

                zipper.ZipData.Level = 5;
                zipper.ZipData.MaxArchiveSize = 10 * 1024 * 1024;
                zipper.ZipFiles(saveFile);
            }
            catch (Exception exp)
            {
                LogData(exp.ToString(), EventLogEntryType.Error);
                MessageBox.Show(exp.Message, "Exception in creating diagnostics zip file",
                                MessageBoxButton.OK);
            }
            finally
            {
                if (Directory.Exists(TempDataPath))
                {
                    Directory.Delete(TempDataPath, true);
                }
            }
        }

        /// <summary>
        /// Reverses MakeBackUpConfigFile: it extracts the archive into TempDataPath, copies the
        /// agent files back to dotnetAgentPath, and copies AssemblyReader.xml and the Data files
        /// back to the AgentApi folder. It then re-enables profiling from standalone_appfilter.xml
        /// and windows_appfilter.conf. Each stage has its own catch, so one failing stage is logged
        /// and later stages still run.
        /// </summary>
        public static void RestoreConfigFiles(MonitorsViewModel monitorsViewModel, string configBackUpFile, string dotnetAgentPath)
        {
            try
            {
                string dotNetAgentPath = Path.Combine(TempDataPath, DOTNETAGENT);

                try
                {
                    // ExtractToDirectory refuses to overwrite existing files; an error here is
                    // only logged, and the later steps work with whatever was extracted.
                    System.IO.Compression.ZipFile.ExtractToDirectory(configBackUpFile, TempDataPath);
                }
                catch (Exception exp)
                {
                    LogData(exp.ToString(), EventLogEntryType.Error);
                }

                if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 10;

                try
                {
                    if (Directory.Exists(dotnetAgentPath))
                    {
                        List<string> files = new List<string>()
                        {
                            "calterio.conf",
                            "appfilter.conf",
                            "standalone_appfilter.xml",
                            "windows_appfilter.conf",
                            "custom_instrumentation.json"
                        };

                        // Copies the five named files from the extracted DotNetAgent folder back
                        // over the live ones; a missing file throws and skips the subfolder pass
                        // below via this block's catch.
                        foreach (string file in files)
                        {
                            string sourcePath = Path.Combine(dotNetAgentPath, file);
                            string destPath = Path.Combine(dotnetAgentPath, file);
                            File.Copy(sourcePath, destPath, true);
                        }

                        // The Data folder is excluded here because it belongs under AgentApi and
                        // is restored separately below.
                        foreach (string directoryPath in Directory.GetDirectories(dotNetAgentPath))
                        {
                            if (!directoryPath.EndsWith(@"\Data"))
                            {
                                DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);

                                string dirName = dirInfo.Name;

                                string destPath = Path.Combine(dotnetAgentPath, dirName);

                                if (!Directory.Exists(destPath))
                                {
                                    Directory.CreateDirectory(destPath);
                                }

                                // Every file in the subfolder is restored, not only .conf files,
                                // though the backup only placed .conf files there.
                                foreach (string configfilePath in Directory.GetFiles(directoryPath))
                                {
                                    string fileName = Path.GetFileName(configfilePath);
                                    string destFilePath = Path.Combine(destPath, fileName);
                                    File.Copy(configfilePath, destFilePath, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    LogData(exp.ToString(), EventLogEntryType.Error);
                }

                if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 20;

                // The AgentApi and profiling steps below run only when the install-root variable
                // points to an existing folder.
                string systemDrive = System.Environment.GetEnvironmentVariable(SITE24X7_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine);
                if (Directory.Exists(systemDrive))
                {
                    // Only the read side uses the extracted DotNetAgent folder; the targets are
                    // the live AgentApi paths in the install root.
                    string assReaderDestFilePath = Path.Combine(dotNetAgentPath, "AssemblyReader.xml");
                    if (File.Exists(assReaderDestFilePath))
                    {
                        string destPath = Path.Combine(systemDrive, "AgentApi", "AssemblyReader.xml");
                        File.Copy(assReaderDestFilePath, destPath, true);
                    }

                    if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 30;

                    string dataDestPath = Path.Combine(dotNetAgentPath, "Data");
                    if (Directory.Exists(dataDestPath))
                    {
                        string destPath = Path.Combine(systemDrive, "AgentApi", "Data");
                        if (!Directory.Exists(destPath))
                        {
                            Directory.CreateDirectory(destPath);
                        }

                        string[] files = Directory.GetFiles(dataDestPath);

                        foreach (string sourcePath in files)
                        {
                            try
                            {
                                string fileName = Path.GetFileName(sourcePath);
                                if (string.IsNullOrEmpty(fileName))
                                {
                                    continue;
                                }

                                string destFilePath = Path.Combine(destPath, fileName);
                                File.Copy(sourcePath, destFilePath, true);
                            }
                            catch (Exception exp)
                            {
                                LogData(exp.ToString(), EventLogEntryType.Error);
                            }
                        }
                    }

                    if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 40;

                    try
                    {
                        // Reads the file that was just restored into the live agent folder, not
                        // the extracted copy. If the root element has no enabled attribute, the
                        // exception is logged and no variables change.
                        string appFilterXmlFilePath = Path.Combine(dotnetAgentPath, "standalone_appfilter.xml");
                        if (File.Exists(appFilterXmlFilePath))
                        {
                            XElement xmlDoc = XElement.Load(appFilterXmlFilePath);

                            var enabled = xmlDoc.Attribute("enabled").Value;
                            // Any non-empty value of the attribute other than "false" sets the
                            // machine-wide profiler variables.
                            if (!string.IsNullOrEmpty(enabled) && !string.Equals(enabled.Trim(), "false", StringComparison.OrdinalIgnoreCase))
                            {
                                // Sets machine-wide profiling variables. Nothing here clears them
                                // when the attribute is "false", so earlier values remain.
                                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", "1", EnvironmentVariableTarget.Machine);
                                Environment.SetEnvironmentVariable("COR_PROFILER", "{989D151B-3F31-482E-926F-2E95D274BD36}", EnvironmentVariableTarget.Machine);

                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        LogData(exp.ToString(), EventLogEntryType.Error);
                    }

                    if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 50;

                    try
                    {
                        // windows_appfilter.conf holds this key as a JSON object; only its keys
                        // are used, each naming a service in the form built by genericService
                        // below.
                        string propKey = "include.service.names"; // as per propery file

                        List<string> winAppFilterServices = new List<string>();

                        string windowsAppFilterPath = Path.Combine(dotnetAgentPath, "windows_appfilter.conf");
                        if (File.Exists(windowsAppFilterPath))
                        {
                            var windowsFilterReader = PropertyFileReader.ReadFromFile(windowsAppFilterPath);
                            if (windowsFilterReader != null)
                            {
                                var services = windowsFilterReader.GetStringProperty(propKey, string.Empty);

                                // A value that is not a JSON object, or an empty object, leaves
                                // the list empty, and the service scan below is skipped.
                                if (JSONFormatter.Instance.ToObject(services) is Hashtable hashTable && hashTable.Count > 0)
                                {
                                    foreach (string key in hashTable.Keys)
                                    {
                                        winAppFilterServices.Add(key);
                                    }
                                }
                            }
                        }

                        if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 60;

                        // Scans every installed service and matches those whose image path and
                        // name pass the filter against the restored list.
                        if (winAppFilterServices.Count > 0)
                        {
                            ServiceController[] services = ServiceController.GetServices();

                            foreach (ServiceController service in services)
                            {
                                // Reads ImagePath from the service's registry key; the result is
                                // null when the value cannot be read.
                                string servicePath = GetImagePath(service.ServiceName, service.MachineName);

                                var samp = string.IsNullOrEmpty(servicePath) ? string.Empty : servicePath.ToLower();

                                // Services whose image path points into Windows system folders,
                                // the service named calteriodotnetagent, and any service with
                                // site24x7 in its name are never matched.
                                if (string.IsNullOrEmpty(servicePath) || (
                                    !samp.Contains("%systemroot%") &&
                                    !samp.Contains("\\system32\\") &&
                                    !samp.Contains("\\syswow64\\") &&
                                    !samp.Contains("\\windows\\") &&
                                    !(service.ServiceName.ToLower() == "calteriodotnetagent") &&
                                    !service.ServiceName.ToLower().Contains("site24x7")
                                ))
                                {
                                    string prcNameWithExe = string.Empty;
                                    string prcName = string.Empty;

                                    try
                                    {
                                        // Removes quotes and trailing arguments from a quoted
                                        // path: "\"C:\Apps\My.exe\" -run" becomes C:\Apps\My.exe.
                                        // An unquoted path keeps any arguments. A null path throws
                                        // here, and the catch skips that service.
                                        servicePath = Regex.Replace(servicePath, @"^""([^""]*)"".*$", "$1");
                                        prcNameWithExe = Path.GetFileName(servicePath);
                                        prcName = Path.GetFileNameWithoutExtension(servicePath);
                                    }
                                    catch
                                    {
                                        continue;
                                    }

                                    var prcVersion = string.Empty;

                                    try
                                    {
                                        // An unreadable or missing file only logs an error; the
                                        // match then uses the name without a version part.
                                        var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(servicePath.Trim());
                                        if (versionInfo != null)
                                        {
                                            prcVersion = versionInfo.FileVersion;
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        AgentLogger.Instance.Log.Error(exp.ToString());
                                    }

                                    string genericService = string.Format("{0}_{1}{2}", service.ServiceName.ToLower().Trim(), prcNameWithExe.ToLower(), string.IsNullOrEmpty(prcVersion) ? string.Empty : "_" + prcVersion);
                                    if (winAppFilterServices.Contains(genericService))
                                    {
                                        // The lower-cased service name is used both to locate the
                                        // registry key and as the app name written into the
                                        // Environment value.
                                        SetServiceRegistryEnvironment(service.ServiceName.ToLower().Trim());
                                    }
                                }
                            }

                            if (monitorsViewModel != null) monitorsViewModel.RestoreConfigProgressCount = 80;
                        }
                    }
                    catch (Exception exp)
                    {
                        LogData(exp.ToString(), EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception exp)
            {
                LogData(exp.ToString(), EventLogEntryType.Error);
                MessageBox.Show(exp.Message, "Exception in restoring config zip file",
                                MessageBoxButton.OK);
            }
            finally
            {
                // Removes the extracted archive contents whether or not the restore succeeded.
                if (Directory.Exists(TempDataPath))
                {
                    Directory.Delete(TempDataPath, true);
                }
            }
        }

        /// <summary>
        /// Adds the profiler entries to the Environment value of the named service's key; any
        /// exception is swallowed, so the caller gets no sign of failure.
        /// </summary>
        public static void SetServiceRegistryEnvironment(string serviceName)
        {
            try
            {
                string key = SERVICES + serviceName;
                UpdateProfilerRegistry(key, ENVIRONMENT, true, serviceName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the multi-string value, rewrites it with UpdateMultiSzString and stores the
        /// result. Exceptions are logged as critical, not thrown.
        /// </summary>
        private static void UpdateProfilerRegistry(string key, string name, bool bProfilerEnv, string serviceName)
        {
            try
            {
                using (RegistryUtility reg = new RegistryUtility())
                {
                    List<string> environmentList = reg.GetMultiSzString(key, name);
                    // When removing and the value does not exist, there is nothing to rewrite, so
                    // no empty value is created.
                    if (!bProfilerEnv && environmentList == null)
                    {
                        return;
                    }
                    environmentList = UpdateMultiSzString(environmentList, bProfilerEnv, serviceName);
                    if (environmentList != null)
                    {
                        // An empty list after the update removes the value instead of storing an
                        // empty multi-string.
                        if (environmentList.Count > 0)
                        {
                            reg.SetMultiszString(key, name, environmentList);
                        }
                        else
                        {
                            reg.RemoveRegistryKey(key, name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception at registry update: {0}", ex);
            }
        }

        /// <summary>
        /// Replaces the profiler-related lines in a service Environment list. With bAddProfiler
        /// true, ["PATH=x"] becomes ["PATH=x", "COR_ENABLE_PROFILING=1",
        /// "COR_PROFILER=&lt;guid&gt;", "&lt;APM_SERVICE_ENABLED&gt;=1",
        /// "&lt;APM_APP_NAME&gt;=&lt;service&gt;"]. A null list starts empty, and the same list
        /// object is returned.
        /// </summary>
        private static List<string> UpdateMultiSzString(List<string> multiszStringList, bool bAddProfiler, string serviceName)
        {
            if (multiszStringList == null)
            {
                multiszStringList = new List<string>();
            }

            try
            {
                // Matching is by substring and Find returns the first hit, so each name removes at
                // most one existing line.
                var enableEntry = multiszStringList.Find(p => p.Contains("COR_ENABLE_PROFILING"));
                var profilerEntry = multiszStringList.Find(p => p.Contains("COR_PROFILER"));
                var serviceEnabledEntry = multiszStringList.Find(p => p.Contains(Constants.APM_SERVICE_ENABLED));
                var appNameEntry = multiszStringList.Find(p => p.Contains(Constants.APM_APP_NAME));

                // The app-name line is removed only when one of the other three entries exists;
                // removing a null entry leaves the list unchanged.
                if (!string.IsNullOrEmpty(enableEntry) || !string.IsNullOrEmpty(profilerEntry) || !string.IsNullOrEmpty(serviceEnabledEntry))
                {
                    multiszStringList.Remove(profilerEntry);
                    multiszStringList.Remove(enableEntry);
                    multiszStringList.Remove(serviceEnabledEntry);
                    multiszStringList.Remove(appNameEntry);
                }

                // Entries are appended after removal, so a repeated call leaves one copy of each
                // rather than duplicates.
                if (bAddProfiler)
                {
                    enableEntry = string.Format("{0}={1}", "COR_ENABLE_PROFILING", "1");
                    profilerEntry = string.Format("{0}={1}", "COR_PROFILER", "{989D151B-3F31-482E-926F-2E95D274BD36}");
                    serviceEnabledEntry = string.Format("{0}={1}", Constants.APM_SERVICE_ENABLED, "1");
                    appNameEntry = string.Format("{0}={1}", Constants.APM_APP_NAME, serviceName);
                    multiszStringList.Add(enableEntry);
                    multiszStringList.Add(profilerEntry);
                    multiszStringList.Add(serviceEnabledEntry);
                    multiszStringList.Add(appNameEntry);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception updating registry entries: {0}", ex);
            }

            return multiszStringList;
        }

        /// <summary>
        /// Returns the service's ImagePath string or null; read errors are swallowed so that
        /// callers only have to test for null or empty.
        /// </summary>
        private static string GetImagePath(string serviceName, string machineName)
        {
            string key = SERVICES + serviceName;
            string imagePath = null;

            using (RegistryUtility reg = new RegistryUtility())
            {
                try
                {
                    imagePath = reg.GetString(key, "ImagePath");
                }
                catch
                {
                }
            }

            return imagePath;
        }

        /// <summary>
        /// Backs up a named Windows event log into TempDataPath and returns the file path, or an
        /// empty string when the backup fails. A null or empty name is returned unchanged.
        /// </summary>
        private static string ExportEventLogs(string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName))
                return sourceName;

            // The file name is the current UTC file time followed by the first three letters of
            // the source and "_win32.evtx", e.g. "<filetime>App_win32.evtx" for "Application". A
            // name shorter than three characters makes Substring throw, which the catch turns into
            // an empty result.
            string destPath = Path.Combine(TempDataPath, DateTime.UtcNow.ToFileTimeUtc().ToString());

            try
            {
                destPath = destPath + sourceName.Substring(0, 3) + "_win32.evtx";
                IntPtr eventLog = Native.OpenEventLog(null, sourceName);

                // A zero handle means the log could not be opened; no backup is made, and the
                // file-existence check below returns empty.
                if (eventLog != IntPtr.Zero)
                {
                    bool bOk = Native.BackupEventLog(eventLog, destPath);
                    if (!bOk)
                    {
                        destPath = string.Empty;
                    }
                    Native.CloseEventLog(eventLog);
                }
            }
            catch (Exception)
            {
                destPath = string.Empty;
            }

            if (File.Exists(destPath))
                return destPath;

            return string.Empty;
        }

        /// <summary>
        /// Recursively copies sourceDir into destDir: subfolders first, then the files matching
        /// searchPattern. Each folder and file is copied in its own try, so failures are logged and
        /// the rest still copy. A missing source does nothing.
        /// </summary>
        private static void CopyFiles(string sourceDir, string destDir, string searchPattern="*.*", bool bOverwrite=true)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    return;
                }

                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                string[] directories = Directory.GetDirectories(sourceDir);

                foreach (var directoryPath in directories)
                {
                    try
                    {
                        // Derives the subfolder's own name by cutting its parent path and one
                        // separator: "C:\a\b" has parent "C:\a" (4 chars), removing 5 chars leaves
                        // "b".
                        string parentDirName = Path.GetDirectoryName(directoryPath);
                        if (directoryPath.Length > parentDirName.Length)
                        {
                            parentDirName = directoryPath.Remove(0, parentDirName.Length + 1);
                        }

                        if (string.IsNullOrEmpty(parentDirName))
                        {                            
                            continue;
                        }

                        string sourceDirPath = Path.Combine(sourceDir, parentDirName);
                        string destDirPath = Path.Combine(destDir, parentDirName);

                        // The recursive call passes the search pattern but not bOverwrite, so
                        // nested files always use the default overwrite of true.
                        CopyFiles(sourceDirPath, destDirPath, searchPattern);
                    }
                    catch (Exception exp)
                    {
                        LogData("Exception copying directory : " + exp.ToString() );
                    }
                }

                // Files are matched with the same pattern at every level; the default "*.*" picks
                // up all files.
                string[] files = Directory.GetFiles(sourceDir, searchPattern);

                foreach (var filePath in files)
                {
                    try
                    {
                        string fileName = Path.GetFileName(filePath);
                        if (string.IsNullOrEmpty(fileName))
                        {
                            continue;
                        }

                        string destPath = Path.Combine(destDir, fileName);

                        File.Copy(filePath, destPath, bOverwrite);
                    }
                    catch (Exception exp)
                    {
                        LogData("Exception copying file : " + exp.ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                LogData("Exception in CopyFiles : " + exp.ToString());
            }
        }

        /// <summary>
        /// Writes systeminfo.exe output plus IIS and .NET registry checks to
        /// "&lt;filetime&gt;_system.info" in TempDataPath and returns that path, or empty on a
        /// write failure. Progress 52 to 58 is reported along the way.
        /// </summary>
        private static string ExportSystemInfo(MonitorsViewModel monitorsViewModel)
        {
            string destPath = Path.Combine(TempDataPath, DateTime.UtcNow.ToFileTimeUtc().ToString());
            destPath += "_system.info";

            string systemInfoText;

            StringBuilder iisInfoText = new StringBuilder();

            try
            {
                Process systemInfoProcess = new Process();
                systemInfoProcess.StartInfo = new ProcessStartInfo("systeminfo.exe");
                systemInfoProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                systemInfoProcess.StartInfo.CreateNoWindow = true;
                systemInfoProcess.StartInfo.UseShellExecute = false;
                systemInfoProcess.StartInfo.RedirectStandardOutput = true;
                systemInfoProcess.Start();
                // Reading all of standard output before WaitForExit keeps the child from blocking
                // on a full output pipe.
                systemInfoText = systemInfoProcess.StandardOutput.ReadToEnd();
                systemInfoProcess.WaitForExit();
            }
            catch (Exception exp)
            {
                systemInfoText = string.Format("Exception in retrieving system info: {0}", exp.Message);
            }

            if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 52;

            // Each key under HKEY_LOCAL_MACHINE is only reported as existing or not; its values
            // are not read.
            List<string> registryKeys = new List<string>()
            {
                @"Software\Microsoft\InetStp",
                @"Software\Microsoft\InetStp\Components",
                @"Software\Microsoft\ASP.NET",
                @"Software\Microsoft\IISExtensions",
                @"Software\Microsoft\IISExpress",
                @"Software\Microsoft\NET Framework Setup\NDP\v2.0.50727",
                @"Software\Microsoft\NET Framework Setup\NDP\v3.0",
                @"Software\Microsoft\NET Framework Setup\NDP\v4.0",
                @"Software\Microsoft\ASP.NET\1.1.4322.0",
                @"Software\Microsoft\ASP.NET\2.0.50727.0",
                @"Software\Microsoft\ASP.NET\4.0.30319.0"
            };

            // For these two keys, every value name and value is listed as a tab-separated line.
            List<string> registryValues = new List<string>()
            {
                @"Software\Microsoft\InetStp",
                @"Software\Microsoft\InetStp\Components"
            };

            try
            {
                var rootKey = Registry.LocalMachine;

                foreach (string key in registryKeys)
                {
                    var subKey = rootKey.OpenSubKey(key);
                    if (subKey != null)
                    {
                        iisInfoText.AppendLine(string.Format("{0} exists!!", key));
                        subKey.Close();
                    }
                    else
                    {
                        iisInfoText.AppendLine(string.Format("{0} does not exist", key));
                    }
                }
                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 54;
                foreach (string key in registryValues)
                {
                    var subKey = rootKey.OpenSubKey(key);
                    if (subKey == null)
                    {
                        iisInfoText.AppendLine(string.Format("{0} does not exist", key));
                    }
                    else
                    {
                        iisInfoText.AppendLine(string.Format("{0} Values:", key));
                        Dictionary<string, object> targets = new Dictionary<string, object>();
                        var names = subKey.GetValueNames();
                        foreach (var name in names)
                        {
                            targets[name] = subKey.GetValue(name);
                            iisInfoText.AppendLine(string.Format("\t{0}\t{1}", name, targets[name]));
                        }
                    }
                }
                if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 56;
            }
            catch (Exception exp)
            {
                iisInfoText.AppendFormat("Exception in reading iis info {0}", exp.Message);
            }

            // A failed write clears destPath, so File.Exists fails below and the method returns
            // empty.
            try
            {
                File.WriteAllText(destPath, systemInfoText);
                File.AppendAllText(destPath, iisInfoText.ToString());
            }
            catch (Exception)
            {
                destPath = string.Empty;
            }

            if (monitorsViewModel != null) monitorsViewModel.DiagnosticsProgressCount = 58;

            if (File.Exists(destPath))
                return destPath;

            return string.Empty;
        }

        /// <summary>
        /// Maps event-log entry types to logger levels: Error and FailureAudit go to CriticalError,
        /// Warning to Warn, and Information and SuccessAudit to Info. Logging exceptions are
        /// swallowed, so a logging failure never interrupts a copy or zip step.
        /// </summary>
        private static void LogData(string message, EventLogEntryType logLevel = EventLogEntryType.Information)
        {
            try
            {
                switch (logLevel)
                {
                    case EventLogEntryType.Error:
                    case EventLogEntryType.FailureAudit:
                        AgentLogger.Instance.Log.CriticalError(message);
                        break;
                    case EventLogEntryType.Warning:
                        AgentLogger.Instance.Log.Warn(message);
                        break;
                    case EventLogEntryType.Information:
                    case EventLogEntryType.SuccessAudit:
                        AgentLogger.Instance.Log.Info(message);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps a license key to the regional host that its prefix selects. The prefix is the
        /// lower-cased text before the first underscore, or before the second one when the table has that two-part prefix ("in_hd"). For example, "EU_abc123" gives "eu" and so
        /// "plusinsight.site24x7.eu". A null or empty key, a key with no underscore, and an unknown
        /// prefix all fall back to the default host.
        /// </summary>
        public static string GetSite24x7DataCentreHost(string licenseKey)
        {
            const string defaultHost = "plusinsight.site24x7.com";
            if (string.IsNullOrEmpty(licenseKey))
            {
                return defaultHost;
            }

            // The split stops at three parts, so a two-part prefix such as "in_hd" can be tried
            // before the first part alone. RemoveEmptyEntries drops empty pieces, so "_abc" or
            // "abc_" yields one part and goes to the default host.
            var keyParts = licenseKey.ToLower().Split(new char[] { '_' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than two parts means the key had no usable underscore, so the prefix cannot be
            // told apart from the key body.
            if (keyParts.Length < 2)
            {
                return defaultHost;
            }

            var prefix = keyParts[0];
            string dataCentreHost = null;
            // "in_hd_xyz" splits into ["in", "hd", "xyz"], and "in_hd" is found. "in_hd" alone
            // gives only two parts and falls through to the "in" lookup. "us_a_b_c" splits as
            // ["us", "a", "b_c"], misses "us_a", and falls through to "us".
            if (keyParts.Length == 3 && dataCentres.TryGetValue(prefix + "_" + keyParts[1], out dataCentreHost))
            {
                return dataCentreHost;
            }
            // TryGetValue leaves dataCentreHost null on a miss, and the empty check below turns
            // that into the default host.
            dataCentres.TryGetValue(prefix, out dataCentreHost);
            if (string.IsNullOrEmpty(dataCentreHost))
            {
                return defaultHost;
            }
            return dataCentreHost;
        }
    }
}
