/*
 * Drives an MSI package update through an AutoUpdate controller and reacts to its download, update
 * and rollback events. Initialize builds the config, subscribes the handlers and works out the
 * install, data and backup folders. DownloadNew starts a download on its own thread; after a
 * failure, a one-minute timer reports completion without downloading again. UninstallAndInstall
 * stops the service, copies config files and the per-bitness data folder into the updater's base
 * directory, then runs the install. A successful update or rollback copies them back and restarts
 * the service on a new thread. Results go into the inherited lastKnownError and exceptionInfo and
 * are reported through RaiseUpdateEvent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using AutoUpdate;
using System.Collections.Generic;
using AutoUpdate.Msi;
using System.Timers;

namespace DotNetAgent.Updater
{
	public class AgentUpdaterView : AutoUpdateBaseView, IAutoUpdateView
	{
		/// <summary>
		/// Delay in milliseconds of the one-shot retry timer: 60000 is one minute.
		/// </summary>
		private int slTime = 60000;
		/// <summary>
		/// Prefix of a machine-level environment variable that holds the install path. Initialize
		/// appends x64 or x86 to it by process bitness.
		/// </summary>
		private string CalteRioNETIns = "APM_INSIGHT_NET_INS_PATH";
		/// <summary>
		/// Both destination values are replaced in Initialize: the directory becomes the
		/// application base directory, and the logs path becomes that directory plus "Logs".
		/// </summary>
		private string destinationDirectory = "DotNetAgent";
		private string destinationLogsDirectory = "Logs";
		private const string x64 = "x64";
		private const string x86 = "x86";
		/// <summary>
		/// ReadLogsDir looks for this key, ignoring case, at the start of each trimmed line of the
		/// config file.
		/// </summary>
		private const string LOGSDIRKEY = "calterio.log.dir";
        /// <summary>
        /// Counts download attempts since the last successful download. StartDownload calls the
        /// controller only while this is zero, and controller_DownloadSuccess resets it.
        /// </summary>
        int retryAttempts;
        /// <summary>
        /// Becomes 1 on the first update failure and is never reset. controller_UpdateFailed and
        /// UninstallAndInstall read it to decide which of them reports completion.
        /// </summary>
        int updateAttempts;
		/// <summary>
		/// Set by Initialize to the agent install folder, the agent's common application data
		/// folder, and that folder's x64 or x86 subfolder. The subfolder is backed up recursively.
		/// </summary>
		string sourceDirectory = null;
		string dataDirectory = null;
		string sourceLogsDirectory = null;
		string serviceName;
		System.Timers.Timer downloadTimer;
		AutoUpdate.AutoUpdateConfig config;
		/// <summary>
		/// BackupFiles copies each of these files into destinationDirectory and RestoreFiles copies
		/// it back. Any file that is absent is skipped.
		/// </summary>
		string serviceFile = "service.conf";
		string configFile = "calterio.conf";
		string infofile = "calterio.net.info";
		string urlrewriteconfig = "transaction_merge_patterns.conf";
        string transactionDropConfig = "transaction_drop_patterns.conf";
        string bgTransactionConfig = "background_transaction.conf";
        string appfilterconfig = "appfilter.conf";

		public AutoUpdate.AutoUpdateConfig Config
		{
			get
			{
				return config;
			}
			protected set
			{
				config = value;
			}
		}

		// The product being updated (MSI packages only).
		string ProductCode
		{
			get { return config is MsiAutoUpdateConfig ? ((MsiAutoUpdateConfig)config).ProductCode : string.Empty; }
		}

		/// <summary>
		/// Passes productCode first because Initialize takes it ahead of the uri. The remaining
		/// parameters keep their defaults, so serviceName ends up empty.
		/// </summary>
		public AgentUpdaterView (string uri, string appVersion, string fileName, string productCode)
		{
			Initialize (productCode, uri, appVersion, fileName);
		}

		/// <summary>
		/// This Initialize overload, taking a dictionary, is inherited from the base view.
		/// </summary>
		public AgentUpdaterView(Dictionary<string, string> args)
		{
			Initialize (args);
		}

		public void controller_UpdateFailed (object sender, UpdateApplicationErrorEventArgs e)
		{
			lastKnownError = (int)UpdateStatus.UPDATE_FAILED;
			if (e != null)
				exceptionInfo = e.EventMessage;

            // Only the first update failure is logged, and the attempt count is bumped so that
            // UninstallAndInstall raises completion once the controller returns, unless a rollback
            // handler reported it; a later failure reports completion straight away.
            if (updateAttempts == 0)
            {
                LogEventInfo(string.Format("Update failed on {0} due to an exception: {1}\r\nRollback initiated. {2}", ProductCode, e.Error.Message, e.Error.StackTrace), EventLogType.Error);
                updateAttempts++;
            }
			else
			{
				RaiseEvent ();
			}
		}

		/// <summary>
		/// Reports completion at once. UninstallAndInstall then finds ROLLBACK_FAILED rather than
		/// UPDATE_FAILED and does not report it again.
		/// </summary>
		public void controller_RollbackFailed (object sender, UpdateApplicationErrorEventArgs e)
		{
			lastKnownError = (int)UpdateStatus.UPDATE_ROLLBACK_FAILED;
			if (e != null)
				exceptionInfo = e.EventMessage;
            LogEventInfo(string.Format("Rollback failed on {0} due to an exception: {1}", ProductCode, e.Error.Message), EventLogType.Error);
			RaiseEvent ();
		}

		public void controller_DownloadFailed (object sender, UpdateApplicationErrorEventArgs e)
		{
			LogEventInfo (string.Format ("Download attempt #{0} failed at {1}", retryAttempts, DateTime.Now.ToLongTimeString ()), EventLogType.Warning);
			if (e != null)
				exceptionInfo = e.EventMessage;
			lastKnownError = (int)UpdateStatus.DOWNLOAD_FAILED;
			// The timer is created on the first failure and reused while the field holds it.
			// AutoReset false makes it fire only once, and its Elapsed handler disposes it and
			// clears the field.
			if (downloadTimer == null) {
				downloadTimer = new System.Timers.Timer (slTime);
				downloadTimer.Elapsed += downloadTimer_Elapsed;
				downloadTimer.AutoReset = false;
			}
		    downloadTimer.Start();
		}

		/// <summary>
		/// Clearing retryAttempts lets a later DownloadNew call reach the controller again. Both
		/// the update and download completion events are raised.
		/// </summary>
		public void controller_DownloadSuccess (object sender, UpdateApplicationEventArgs e)
		{
			lastKnownError = (int)UpdateStatus.UPDATE_NONE;
			exceptionInfo = string.Empty;
			retryAttempts = 0;
            RaiseEvent ();
            RaiseDownloadCompletedEvent();
		}

		/// <summary>
		/// A progress event clears the status to UPDATE_NONE but leaves exceptionInfo as it was.
		/// </summary>
		public void controller_DownloadProgress (object sender, UpdateApplicationEventArgs e)
		{
			lastKnownError = (int)UpdateStatus.UPDATE_NONE;
		}

		public void controller_UpdateSuccess (object sender, UpdateApplicationEventArgs e)
		{
			lastKnownError = (int)UpdateStatus.UPDATE_NONE;
			exceptionInfo = string.Empty;
            LogEventInfo(string.Format("Product {0} successfully updated to {1}", ProductCode, config.Version), EventLogType.Information);
			// The restore runs on a new thread, so this event callback returns without waiting for
			// the file copies and the service restart.
			StartThread (StartRestore);
		}

		public void controller_RollbackSuccess (object sender, UpdateApplicationEventArgs e)
		{
			lastKnownError = (int)UpdateStatus.UPDATE_NONE;
            // The status is cleared, yet exceptionInfo holds a message that the update failed. The
            // backed-up files are then restored just as after a success.
            exceptionInfo = string.Format("Update failed on product {0} for version {1}. Product rolled back to previous version.", ProductCode, config.Version);
			LogEventInfo (exceptionInfo, EventLogType.Warning);
			StartThread (StartRestore);
		}

		public void DownloadNew ()
		{
            LogEventInfo(string.Format("Update triggered for {0} for version {1}", ProductCode, config.Version),EventLogType.Information);
            // Returns at once; the download starts on a foreground thread created by StartThread.
            StartThread(StartDownload);
		}

		public void UninstallAndInstall()
		{
			// Runs on the caller's thread. Exceptions from the backup or the controller are
			// logged, not rethrown, and in that case no completion event is raised here.
			try{
				BackupFiles();
				Thread.Sleep(1000);
				LogEventInfo("Uninstalling old and installing new version", EventLogType.Information);
				controller.UninstallAndInstall();
                // If updateAttempts is nonzero, the update-failed handler has already run, and
                // completion is reported here only when no rollback handler has reported it.
                if (updateAttempts > 0 && lastKnownError == (int)UpdateStatus.UPDATE_FAILED)
                {
                    RaiseEvent();
                }
			}
			catch(Exception e)
			{
                LogEventInfo(string.Format("Exception in uninstall and reinstall thread : {0}", e.Message), EventLogType.Error);
			}
		}

        protected override void Initialize(string productCode, string uri, string appVersion, string fileName, string commandLineParams = "", string serviceName = "", string method = "", string jsonData = "", bool isDebug = false, string proxyconfig = "")
        {
            Console.WriteLine(string.Format("PCode:{1}{0}Uri:{2}{0}Version:{3}{0}File {4}{0} params:{5}{0} service: {6}{0}", Environment.NewLine, productCode, uri, appVersion, fileName, commandLineParams, serviceName));
            // Each call replaces the config and controller and subscribes all seven handlers to
            // the new controller.
            config = new AutoUpdate.Msi.MsiAutoUpdateConfig(uri, appVersion, fileName, productCode, commandLineParams) { Method = method, Data = jsonData, IsDebugEnvironment = isDebug, ProxyConfig = proxyconfig };
            controller = UpdateApplicationController.CreateController(this);
            controller.DownloadSuccess += controller_DownloadSuccess;
            controller.DownloadProgress += controller_DownloadProgress;
            controller.DownloadFailed += controller_DownloadFailed;
            controller.UpdateSuccess += controller_UpdateSuccess;
            controller.UpdateFailed += controller_UpdateFailed;
            controller.RollbackSuccess += controller_RollbackSuccess;
            controller.RollbackFailed += controller_RollbackFailed;

            // A 64-bit process has IntPtr.Size 8, so it reads the variable named by the prefix
            // plus "x64". If that variable is unset, the lookup returns null and Path.Combine
            // throws, so Initialize and the constructor calling it fail.
            string CALTERIOENV = string.Format("{0}{1}", CalteRioNETIns, IntPtr.Size == 8 ? x64 : x86);
            sourceDirectory = Environment.GetEnvironmentVariable(CALTERIOENV, EnvironmentVariableTarget.Machine);
            sourceDirectory = Path.Combine(sourceDirectory, AgentUpdateConstants.DOTNETAGENT);
            
            dataDirectory = GetDataDirectory();

            // The data folder to back up is the x64 or x86 subfolder that matches this process's
            // bitness.
            sourceLogsDirectory = Path.Combine(dataDirectory, IntPtr.Size == 8 ? x64 : x86);

            // Backups go into the updater's own base directory, and the data folder copy goes into
            // its Logs subfolder.
            destinationDirectory = AppDomain.CurrentDomain.BaseDirectory;
            destinationLogsDirectory = Path.Combine(destinationDirectory, destinationLogsDirectory);
            this.serviceName = serviceName;
        }

		/// <summary>
		/// Returns 0 once the process starts when bWaitForExit is false, and the process exit code
		/// when waiting. Returns 1 if starting or waiting throws, after writing the exception to
		/// the console.
		/// </summary>
		public static int LaunchExe(string exeName, string commandArgs, string workingDirectory, bool bHidden = true, bool bWaitForExit = false)
		{
			int returnCode = 0;

			try
			{
				System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(exeName, commandArgs);
				psi.WorkingDirectory = workingDirectory;
				psi.UseShellExecute = false;
				if(bHidden)
				{
					psi.CreateNoWindow = true;
					psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
					// Output is redirected, and it is read to the end while waiting for exit so
					// the pipe buffer does not fill.
					psi.RedirectStandardOutput = true;
				}

				Console.WriteLine("Starting : {0} in {1} with {2} as command args", exeName, workingDirectory, commandArgs);
				System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi);


				if(bWaitForExit)
				{
					if(bHidden)
						proc.StandardOutput.ReadToEnd();
					proc.WaitForExit();
					returnCode = proc.ExitCode;
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex);
				returnCode = 1;
			}

			return returnCode;
		}

		/// <summary>
		/// Backs up, then calls UninstallAndInstall, which runs BackupFiles again. Since every copy
		/// overwrites, the second pass leaves the latest files.
		/// </summary>
		private void StartUpdate ()
		{
			try
			{
				Thread.Sleep(500);
			 	BackupFiles();
				UninstallAndInstall ();
			}
			catch(Exception e)
			{
				LogEventInfo(string.Format("Exception in updater thread : {0}", e.Message),EventLogType.Error);
			}
		}

		private  void StartDownload()
		{
            // The first call starts the controller download and sets retryAttempts to 1. A later
            // call while it is nonzero, such as the one from the retry timer, downloads nothing
            // and reports completion, so after a failure the reported status stays
            // DOWNLOAD_FAILED.
            if (retryAttempts == 0)
            {
                controller.DownloadNewVersion();
                retryAttempts++;
                LogEventInfo(string.Format("Downloading {0} times", retryAttempts), EventLogType.Information);
                return;
            }
            RaiseEvent();
            RaiseDownloadCompletedEvent();
		}

		private void StartRestore()
		{
			// RestoreFiles catches its own exceptions, so completion is raised after it returns
			// even when some copies failed.
			try
			{
				Thread.Sleep(500);
				RestoreFiles ();
				RaiseEvent ();
			}
			catch(Exception e)
			{
				LogEventInfo(string.Format("Exception in restoring files {0}", e.Message), EventLogType.Error);
			}
		}

		protected virtual void BackupFiles ()
		{
			try
			{	
				// The service is stopped before anything is copied. A failed copy in the inner
				// block skips the remaining config files, but the data folder copy still runs.
				StopService(serviceName);
				
				LogEventInfo (string.Format ("Backup started in \r\n{0}\r\n{1}", destinationDirectory, destinationLogsDirectory), EventLogType.Information);

				try
				{
					if(!Directory.Exists(destinationDirectory))
					{
						Directory.CreateDirectory(destinationDirectory);
					}
					// File.Copy here overwrites, so an existing backup from an earlier run is
					// replaced by the current files.
					if(File.Exists(sourceDirectory+ "\\" + configFile)) 
					{	
						File.Copy(sourceDirectory+ "\\" + configFile,destinationDirectory + "\\" + configFile,true);
					}
					if(File.Exists(sourceDirectory+ "\\" + serviceFile)) 
					{	
						File.Copy(sourceDirectory+ "\\" + serviceFile,destinationDirectory + "\\" + serviceFile,true);
					}
					else if(File.Exists(dataDirectory+ "\\" + serviceFile)) 
					{	
						File.Copy(dataDirectory +"\\"+ serviceFile,destinationDirectory + "\\" + serviceFile,true);
					}
					
					// The info file is read from the per-bitness data folder and restored to that
					// folder.
					if(File.Exists(sourceLogsDirectory+ "\\" + infofile)) 
					{	
						File.Copy(sourceLogsDirectory+ "\\" + infofile ,destinationDirectory + "\\" + infofile,true);	
					}
					
					if(File.Exists(sourceDirectory+ "\\" + urlrewriteconfig)) 
					{	
						File.Copy(sourceDirectory + "\\" + urlrewriteconfig,destinationDirectory + "\\" + urlrewriteconfig,true);	
					}

                    if (File.Exists(sourceDirectory + "\\" + transactionDropConfig))
                    {
                        File.Copy(sourceDirectory + "\\" + transactionDropConfig, destinationDirectory + "\\" + transactionDropConfig, true);
                    }
                    
                    if (File.Exists(sourceDirectory + "\\" + bgTransactionConfig))
                    {
                        File.Copy(sourceDirectory + "\\" + bgTransactionConfig, destinationDirectory + "\\" + bgTransactionConfig, true);
                    }

                    if (File.Exists(sourceDirectory + "\\" + appfilterconfig))
                    {
                        File.Copy(sourceDirectory + "\\" + appfilterconfig, destinationDirectory + "\\" + appfilterconfig, true);
                    }
				}
				catch(Exception e)
				{
					LogEventInfo(string.Format("Backup of config files failed: {0}", e.Message), EventLogType.Error);
				}
				
				// Recursively copies the x64 or x86 data folder into the Logs backup folder,
				// overwriting existing files.
				CopyFiles (sourceLogsDirectory, destinationLogsDirectory);

				LogEventInfo (string.Format ("Backup of files successful"), EventLogType.Information);

			}
			catch(Exception e)
			{
				LogEventInfo (string.Format ("Backing up files failed {0}", e.Message), EventLogType.Error);
			}
		}

		protected virtual void RestoreFiles ()
		{
			try
			{	
				// Reverses BackupFiles. The service is started only at the end, after the config
				// files and data folder are copied back, and an exception reaching the outer catch
				// skips the restart.
				StopService(serviceName);
				try
				{
					if(File.Exists(destinationDirectory+ "\\" + configFile))
					{
						File.Copy(destinationDirectory + "\\" + configFile, sourceDirectory+ "\\" + configFile,true);
					}
					if(File.Exists(destinationDirectory + "\\" + serviceFile))
					{
						File.Copy(destinationDirectory + "\\" + serviceFile, sourceDirectory+ "\\" + serviceFile,true);
					}
					if(File.Exists(destinationDirectory + "\\" + infofile))
					{
						File.Copy(destinationDirectory + "\\" + infofile, sourceLogsDirectory+ "\\" + infofile,true);
					}
					if(File.Exists(destinationDirectory + "\\"+ urlrewriteconfig)) 
					{	
						File.Copy(destinationDirectory + "\\"+ urlrewriteconfig,sourceDirectory + "\\" + urlrewriteconfig,true);	
					}

                    if (File.Exists(destinationDirectory + "\\"+ transactionDropConfig)) 
                    {
                        File.Copy(destinationDirectory + "\\" + transactionDropConfig, sourceDirectory + "\\" + transactionDropConfig, true);
                    }

                    if (File.Exists(destinationDirectory + "\\" + bgTransactionConfig))
                    {
                        File.Copy(destinationDirectory + "\\" + bgTransactionConfig, sourceDirectory + "\\" + bgTransactionConfig, true);
                    }
                    if (File.Exists(destinationDirectory + "\\" + appfilterconfig))
                    {
                        File.Copy(destinationDirectory + "\\" + appfilterconfig, sourceDirectory + "\\" + appfilterconfig, true);
                    }

                }
				catch(Exception e)
				{
					LogEventInfo (string.Format("Restoration of config files failed: {0}",e.Message), EventLogType.Error);
				}

				CopyFiles (destinationLogsDirectory, sourceLogsDirectory);
				
				LogEventInfo (string.Format ("Restoration of files successful"), EventLogType.Information);

				StartService (serviceName);
			}
			catch(Exception e)
			{
				LogEventInfo (string.Format ("Backing up files failed {0}", e.Message), EventLogType.Error);
			}
		}

		/// <summary>
		/// Raises the update completed event.
		/// </summary>
		private void RaiseEvent()
		{
			RaiseUpdateEvent();
		}

		private void CopyFiles(string sourceDir, string destDir, bool bOverwrite = true)
		{
			// Copies subfolders first, then files. Returns quietly if sourceDir is missing,
			// creates destDir as needed, and logs each failed item and moves on. Recursive calls
			// do not pass bOverwrite, so nested folders always overwrite.
			try
			{
                if (!Directory.Exists(sourceDir)) {
                    return;
                }

                if (!Directory.Exists(destDir)) {
                    Directory.CreateDirectory(destDir);
                }
                
                string[] directories = Directory.GetDirectories (sourceDir);
				foreach (string dir in directories) {
					try {
						// Takes the last path segment by dropping the parent path and one
						// separator. For "C:\data\x64\sub", GetDirectoryName gives "C:\data\x64",
						// and removing that plus one character leaves "sub".
						string dirName = Path.GetDirectoryName (dir);
                        if (dir.Length > dirName.Length)
                        {
                            dirName = dir.Remove(0, dirName.Length + 1);

                        }
						if (string.IsNullOrEmpty (dirName)) {
							LogEventInfo(string.Format("Dir name to copy is empty from {0}",dir), EventLogType.Information);
							continue;
						}
						string sourcePath = Path.Combine (sourceDir, dirName);
						string destPath = Path.Combine (destDir, dirName);
						CopyFiles (sourcePath, destPath);
					} catch (Exception e) {
						LogEventInfo (string.Format ("Copying directory failed :{0}", e.Message), EventLogType.Error);
					}
				}

				string[] files = Directory.GetFiles (sourceDir);
				foreach (string file in files) {
					try {
						string fileName = Path.GetFileName (file);
						if (string.IsNullOrEmpty (fileName)) {
							LogEventInfo(string.Format("File name to copy is empty from {0}",file), EventLogType.Information);
							continue;
						}
						string sourcePath = Path.Combine (sourceDir, fileName);
						string destPath = Path.Combine (destDir, fileName);
						File.Copy (file, destPath, bOverwrite);
					} catch (Exception e) {
						LogEventInfo (string.Format ("{1}\r\nSrc:{0}\r\nDest{2}", file, e.Message, destDir), EventLogType.Error);
					}
				}
				LogEventInfo (string.Format ("Files copied from {0} to {1}", sourceDir, destDir));
			}catch(Exception e) {
				LogEventInfo (string.Format ("Exception in copying files : {0}", e.Message), EventLogType.Error);
			}
		}

		private void DeleteDirectory(string directory)
		{
			// Deletes the folder and everything in it if the folder exists; errors are logged, not
			// thrown.
			try
			{
                if (!Directory.Exists(directory)) {
                    return;
                }
				Directory.Delete(directory,true);
			}
			catch(Exception e)
			{
				LogEventInfo(e.Message, EventLogType.Error);
			}
		}

		private void StopService(string serviceName)
		{
			LogEventInfo(string.Format("Stopping {0} service", serviceName), EventLogType.Information);
			UpdateServiceState(serviceName, ServiceControllerStatus.Stopped);
		}

		private void StartService(string serviceName)
		{
			LogEventInfo(string.Format("Starting {0} service", serviceName), EventLogType.Information);
			UpdateServiceState(serviceName, ServiceControllerStatus.Running);
		}

		private void UpdateServiceState(string serviceName, ServiceControllerStatus status)
		{
			try
			{
				ServiceController sc = new ServiceController(serviceName);
				// Does nothing when the service is already in the target state. Stopping skips
				// Stop if a stop is pending, and first waits for a starting or continuing service
				// to reach Running. Starting skips Start if a start or continue is pending, and
				// first waits out a pending stop or pause.
				if (sc.Status == status)
					return;

				// Every wait in this method is capped at two minutes; 500 ms is the pause before
				// Stop or Start.
				int timeoutInMinutes = 2;
				int waitMinTime = 500;
				if (status == ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
				{
					if(sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.ContinuePending)
					{
						sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(timeoutInMinutes));
					}

					Thread.Sleep(waitMinTime);
					sc.Stop();
				}
				else if (status == ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending && sc.Status != ServiceControllerStatus.ContinuePending)
				{
					if(sc.Status == ServiceControllerStatus.StopPending)
					{
						sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(timeoutInMinutes));
					}
					else if(sc.Status == ServiceControllerStatus.PausePending)
					{
						sc.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromMinutes(timeoutInMinutes));
					}

					Thread.Sleep(waitMinTime);
					sc.Start();
				}
			
				// This final wait also covers the cases that skipped Stop or Start. A timeout, or
				// a service that does not exist, throws; the catch only logs it, so callers carry
				// on.
				sc.WaitForStatus(status, TimeSpan.FromMinutes(timeoutInMinutes));
			}
			catch(Exception e)
			{
				LogEventInfo (e.Message, EventLogType.Error);
			}
		}

		private string GetDataDirectory()
		{
			// Returns the common application data folder joined with "DotNetAgent", the same path
			// ReadLogsDir falls back to.
			string programData = string.Empty;
			programData = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
			programData = Path.Combine (programData, AgentUpdateConstants.DOTNETAGENT);
			return programData;
		}

		/// <summary>
		/// This reads the calterio.log.dir value.
		/// </summary>
		/// <returns>The logs directory.</returns>
		/// <param name="sourceDir">Directory holding the config file.</param>
		private string ReadLogsDir(string sourceDir)
		{
			// Only the first matching line is used, split at the first '=' only. For example,
			// "calterio.log.dir=D:\a=b" yields "D:\a=b", and the value is not trimmed.
			string logsDir = null; 
			try {
				if(!string.IsNullOrEmpty(sourceDir) && File.Exists(sourceDir+ "\\" + configFile)) 
				{
					List<string> configLines = new List<string>(File.ReadAllLines (sourceDir + "\\" + configFile));
					var logsFilter = configLines.Find(p => p.Trim().StartsWith(LOGSDIRKEY, StringComparison.OrdinalIgnoreCase));
					// If no line matches, Find returns null and Split throws; the catch logs it.
					// An empty value after '=' leaves one entry. In these cases, and when the file
					// is missing, finally substitutes the data directory path.
					string[] keyValue = logsFilter.Split(new char[]{'='}, 2, StringSplitOptions.RemoveEmptyEntries);
							
					if(keyValue.Length > 1) {
						logsDir =  keyValue[1];
					}
				}
			} catch (Exception e) {
				LogEventInfo (e.Message, EventLogType.Error);
				logsDir = string.Empty;
			}
			finally
			{
				if(string.IsNullOrEmpty(logsDir))
				{
					logsDir = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
					logsDir = Path.Combine (logsDir, AgentUpdateConstants.DOTNETAGENT);
				}
			}
			return logsDir;
		}

		/// <summary>
		/// Runs on a thread-pool thread when the timer fires. Disposing and clearing the timer
		/// afterwards lets controller_DownloadFailed create a new one on the next failure.
		/// </summary>
		private	 void downloadTimer_Elapsed (object sender, ElapsedEventArgs e)
		{
            StartDownload();
            if (downloadTimer != null) {
                downloadTimer.Close();
                downloadTimer = null;
            }
		}

		private void StartThread(ThreadStart target)
		{
			// Threads created here are foreground threads by default, so the process stays alive
			// until each started job finishes.
			Thread th = new System.Threading.Thread(target);
			th.Start ();
		}
	}
}
