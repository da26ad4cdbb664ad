/*
 * Drives the agent self-update cycle on the local machine. SetUpdateParameters caches the version,
 * download path and checksum it receives as a Hashtable. ScheduleUpdate then refreshes the updater
 * config and either re-registers an installer already on disk, or obtains a download URL,
 * downloads the installer through the AutoUpdate view and, once its checksum and Authenticode
 * signature pass, registers a scheduled task through a batch file. IsUpdateScheduled treats a
 * non-empty installer file in the common application data folder as a pending update, and an
 * UpdateInfo object holds the pending version, status code and schedule. Each outcome is mapped to
 * a status string, sent as one exporter payload or once per agent instance ID found on disk, then
 * saved, and InitializeService must run first because most members read configManager, updateInfo
 * or updaterAgentFile.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DotNetAgent.Util;
using AutoUpdate;
using System.Security;

namespace DotNetAgent.Updater.Services {
    /// <summary>
    /// Exposes the methods of the <see cref="DotNetAgent.BasicTypes.Services.IUpdaterService"/> interface to enable DotNetUpdater service and 
    /// facilitate the update process. The exposed methods include those for initialization of settings, 
    /// scheduling an update, verifying signature of MSI, logging events and other utility methods.
    /// Implements <seealso cref="DotNetAgent.BasicTypes.Services.IUpdaterService"/>.
    /// </summary>
    public class UpdateService : DotNetAgent.BasicTypes.Services.IUpdaterService {
        #region private memebers
        /// <summary>
        /// Cached copy of the updater config's scheduled time. UpdateConfig compares it with the
        /// freshly read config to decide whether anything changed, and ResetSchedule puts it back
        /// to DateTime.MinValue. A weekly schedule uses only its time of day, while a manual update
        /// uses the whole value.
        /// </summary>
        DateTime scheduledTime = DateTime.MinValue;
        /// <summary>
        /// Day of the weekly automatic update; LaunchUpdater reads it only when isAutoUpdate is
        /// true.
        /// </summary>
        DayOfWeek scheduledDayOfWeek = DayOfWeek.Sunday;
        /// <summary>
        /// True selects a weekly recurring schedule in LaunchUpdater. False means a one-off run at
        /// scheduledTime, which ScheduleUpdate rejects when that time is already past.
        /// </summary>
        bool isAutoUpdate = false;
        string sourcePath = String.Empty;
        protected DotNetAgent.BasicTypes.Config.IConfigurationManager configManager;
        protected DotNetAgent.BasicTypes.IAgentInstanceInfo agentInstanceInfo; 
        /// <summary>
        /// Full path of the installer, with an x64 or x86 suffix chosen by process bitness.
        /// InitializeService sets it, and it serves as the download target, the file whose presence
        /// means an update is pending, and the file that is hashed, signature-checked and
        /// scheduled.
        /// </summary>
        protected string updaterAgentFile = String.Empty;
        protected string updaterInfoFile = String.Empty;
        /// <summary>
        /// Set as a side effect of GetAgentUpdateUri in both communication modes.
        /// </summary>
        protected string agentCheckSumUrl = String.Empty;
        /// <summary>
        /// Expected checksum text from the update parameters, compared by ChecksumValidateSuccess.
        /// It stays empty until SetUpdateParameters sees an agent.checksum key.
        /// </summary>
        protected string agentCheckSumValue = String.Empty;
        /// <summary>
        /// Relative download path from the update parameters; only the exporter-mode URL in
        /// GetAgentUpdateUri reads it.
        /// </summary>
        protected string agentDownloadPath = String.Empty;
        /// <summary>
        /// Prefixed to every message written through LogEvent.
        /// </summary>
        protected string serviceDisplayName = "UpdateService-NetAgent";
        /// <summary>
        /// Persisted update state holding version, status code, schedule and exception text. It is
        /// null until InitializeService runs, so members that use it without a null check depend on
        /// initialization having happened.
        /// </summary>
        protected DotNetAgent.BasicTypes.IUpdateInfo updateInfo = null;
        #endregion

        #region  constants.
        /// <summary>
        /// Instance ID sent in collector-mode download requests by GetAgentUpdateUri; SetInstanceId
        /// sets it.
        /// </summary>
        private string instanceId = String.Empty;

        public const string ProductCode64 = "{D6871C70-0C3B-4C39-BABC-946D399550D1}"; // calterio-agent64
        public const string ProductCode32 = "{6C198BBF-CACA-4631-A5D3-5F44C92ACB3E}"; // calterio-agent32
        public const string APMUPDATE_URL = "";
        public const string EVSAVOUPDATE_URL = "";
        /// <summary>
        /// Passed both to the AutoUpdate library through the update dictionary and to the
        /// scheduling batch file.
        /// </summary>
        public const string UPDATE_INSTALLER_ARGS = "/Log apmUpdate.log editconfig=false /quiet";
        public const string POST = "POST";
        /// <summary>
        /// DATE_FORMAT is the fallback date pattern for the scheduling command.
        /// SCHEDULE_DATE_FORMAT and TIME_FORMAT format the schedule text that LaunchUpdater stores
        /// and reports.
        /// </summary>
        public const string DATE_FORMAT = "MM/dd/yyyy";
        public const string SCHEDULE_DATE_FORMAT = "yyyy/MM/dd";
        public const string TIME_FORMAT = "HH:mm";
        /// <summary>
        /// Status codes passed to UpdateStatus(int, string). Any code it has no case for, including
        /// SCHEDULE_FAILED and the 2 used for verification failures, is reported as ERROR_OCCURRED.
        /// </summary>
        public const int INVALID_SCHEDULE = -1;
        public const int SCHEDULE_CANCELLED = 10;
        public const int UPDATE_SCHEDULED = 11;
        public const int SCHEDULE_FAILED = 12;
        /// <summary>
        /// Not a status but a schtasks exit code that DeleteSchedule accepts as a successful
        /// deletion.
        /// </summary>
        public const int ERROR_TASK_NOT_FOUND = 1;
        #endregion

        public string ServiceDisplayName {
            get { return serviceDisplayName; }
        }

        /// <summary>
        /// Initializes the updater switches according to config
        /// Reads the updater state information
        /// Verifies the update version and resets schedules if required
        /// </summary>
        /// <param name="configManager"></param>
        public virtual void InitializeService(DotNetAgent.BasicTypes.Config.IConfigurationManager configManager) {
            // With a null manager nothing is initialized and updateInfo stays null, so
            // ScheduleUpdate and SetUpdateVersion later do nothing.
            if (configManager == null) {
                return;
            }
            serviceDisplayName = "UpdateService-NetAgent";
            this.configManager = configManager;
            sourcePath = configManager.ConfigDirPath;

            LogEvent("Update service initialized in path " + sourcePath);

            // The installer lives in the common application data folder. An IntPtr.Size of 8 means
            // a 64-bit process, so a 64-bit service looks for the x64 file.
            string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            updaterAgentFile = Path.Combine(commonPath, "DotNetAgentUpdater" + ((IntPtr.Size == 8) ? "x64" : "x86") + ".msi");
            updaterInfoFile = AgentUtility.GetUpdateInfoPath();

            // Update state is reloaded from the version file on every initialization.
            updateInfo = new UpdateInfo(updaterInfoFile);

            // Reconciles the version file with the installer on disk. The baseline version with an
            // installer present means a leftover schedule, so the task is deleted and the files
            // removed. A pending version without an installer cannot be scheduled, so the version
            // falls back to the baseline.
            if (updateInfo.UpdateVersion == "7.3") { //No update scheduled
                if (IsUpdateScheduled()) {
                    DeleteScheduledTask();
                    Cleanup();
                }
            } else {  //Update is scheduled
                if (!IsUpdateScheduled()) { //Update scheduler job does not exists
                    updateInfo.SetVersion("7.3");
                }
            }

            // The schedule cache is loaded only when an installer survived the reconciliation.
            // CanChangeSchedule and CanDeleteSchedule then compare against the schedule in effect.
            if (IsUpdateScheduled()) {
                UpdateConfig(configManager);
            }
        }

        /// <summary>
        /// Runs the same reconciliation as the overload above, but builds its own
        /// ConfigurationManager from the path and has no null guard.
        /// </summary>
        public virtual void InitializeService(string configPath) {
            serviceDisplayName = "UpdateService-NetAgent";
            configManager = new DotNetAgent.Config.ConfigurationManager(configPath);
            sourcePath = configPath;

            LogEvent("Update service initialized in path " + sourcePath);

            string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            updaterAgentFile = Path.Combine(commonPath, "DotNetAgentUpdater" + ((IntPtr.Size == 8) ? "x64" : "x86") + ".msi");
            updaterInfoFile = AgentUtility.GetUpdateInfoPath();

            updateInfo = new UpdateInfo(updaterInfoFile);

            if (updateInfo.UpdateVersion == "7.3") { //No update scheduled
                if (IsUpdateScheduled()) {
                    DeleteScheduledTask();
                    Cleanup();
                }
            } else {  //Update is scheduled
                if (!IsUpdateScheduled()) { //Update scheduler job does not exists
                    updateInfo.SetVersion("7.3");
                }
            }

            if (IsUpdateScheduled()) {
                UpdateConfig(configManager);
            }
        }

        /// <summary>
        /// Verifies if an update can be scheduled and schedule accordingly
        /// Updates the <see cref="configManager"/> configs
        /// and begins the update process if update is not scheduled.
        /// </summary>
        public virtual void ScheduleUpdate() {
            // Uses the manager stored by InitializeService, so it only logs a warning and returns
            // until that has run.
            ScheduleUpdate(configManager);
        }

        public virtual void ScheduleUpdate(DotNetAgent.BasicTypes.Config.IConfigurationManager configManager) {
            if (configManager == null || updateInfo == null) {
                LogEvent("Improper arguments in scheduling update", LoggerEntryType.Warning);        
                return;
            }
            // An update is attempted only when SetUpdateParameters has stored a version that
            // differs from the baseline written by Reset and ResetSchedule.
            if (updateInfo.UpdateVersion == "7.3") {
                LogEvent("Update version is the same as installed version", LoggerEntryType.Warning);
                return;
            }

            try {
                // UpdateConfig both refreshes the cached schedule and reports whether it changed.
                // An unchanged config returns early, so a second call with the same config does
                // not reschedule.
                bool isChanged = UpdateConfig(configManager);
                if (!isChanged) {
                    LogEvent("Config not updated", LoggerEntryType.Warning);
                    return;
                }

                if (!isAutoUpdate) {
                    LogEvent("Auto update disabled. Manual update starting", LoggerEntryType.Warning);
                    // A manual update needs a start time in the future. A time already past is
                    // reported as INVALID_SCHEDULE (-1) and ResetSchedule clears the cache.
                    if (scheduledTime < DateTime.Now) {
                        int lastKnownError = INVALID_SCHEDULE;
                        UpdateErrorStatus(lastKnownError, string.Empty);
                        return;
                    } 
                }

                // An installer already on disk is only re-registered under the new schedule.
                // Otherwise the full download runs, and it ends in view_DownloadCompleted.
                if (IsUpdateScheduled()) {
                    LogEvent("Agent download exists. Rescheduling existing tasks.");
                    LaunchUpdater(updaterAgentFile);
                } else {
                    LogEvent("Checking for updates");
                    StartUpdater();
                }
            } catch (Exception e) {
                LogEvent("Exception in scheduling update : " + e, LoggerEntryType.Error);
            }
        }

        /// <summary>
        /// Update instance Id.
        /// </summary>
        /// <param name="instanceId"></param>
        public void SetInstanceId(string instanceId) {
            this.instanceId = instanceId;
            LogEvent(String.Format("Instance Id updated. {0} ", this.instanceId) , LoggerEntryType.Warning);
        }
        /// <summary>
        /// Updates the update.ver file with version from the <paramref name="updateVersion"/> parameter
        /// This is used when to enable and disable schedule update feature
        /// </summary>
        /// <param name="updateVersion"></param>
        public virtual void SetUpdateVersion(string updateVersion) {
            // Before initialization this silently does nothing; otherwise the new version is saved
            // at once.
            if (updateInfo != null) {
                updateInfo.SetVersion(updateVersion);
                updateInfo.Save();
            }
        }

        /// <summary>
        /// This function finds out agent upate status and updates collector
        /// </summary>
        public virtual void UpdateStatus(DotNetAgent.BasicTypes.IUpdateInfo updateInfo) {
            // Both objects must exist, and only their status codes are compared.
            if (updateInfo == null || this.updateInfo == null) return;

            try {
                /*  comparing update status lastknownerror field
                 *  if status has not already been updated no need for updating the status again 
                 * -1 : INVALID_SCHEDULE
                 * 0 :  DOWNLOAD_SUCCESS
                 * 1 : ERROR_TASK_NOT_FOUND
                 * 2 : VERIFY_SIGNATURE_FAILED
                 * 10 : SCHEDULE_CANCELLED
                 * 11 : UPDATE_SCHEDULED
                 * 12 : SCHEDULE_FAILED
                 */
                if (this.updateInfo.UpdateStatus != updateInfo.UpdateStatus) {
                    // Reports this service's status, then copies its state into the caller's
                    // object. The next comparison then finds both equal and the status is not sent
                    // again.
                    UpdateStatus(this.updateInfo.UpdateStatus, this.updateInfo.ExceptionInfo);
                    //update the version , status files , avoid next update poll
                    updateInfo.SetVersion(this.updateInfo.UpdateVersion); //circumvent next poll
                    updateInfo.SetStatus(this.updateInfo.UpdateStatus);
                    updateInfo.SetSchedule(this.updateInfo.ScheduledTime.ToString());
                    updateInfo.SetExceptionInfo(this.updateInfo.ExceptionInfo);
                    LogEvent("Status updated for agent.", LoggerEntryType.Information);
                }
                else {
                    LogEvent(" UpdateService : Not updating status for agent.", LoggerEntryType.Information);
                }
            } catch (Exception e) {
                LogEvent(String.Format("Exception while updating status : {0}", e), LoggerEntryType.Error);
            }
            
        }

        /// <summary>
        /// Checks if update schedule has been modified
        /// and deletes existing schedule if required.
        /// </summary>
        /// <param name="currentConfig"></param>
        /// <returns></returns>
        public virtual bool CanChangeSchedule(DotNetAgent.BasicTypes.Config.IUpdaterConfig currentConfig) {
            // Without an installer on disk there is no schedule to change, so the result is false
            // whatever the config says.
            if (currentConfig == null) return false;
            if (!IsUpdateScheduled()) return false;

            LogEvent(String.Format("Current Config : {0} /// this: {1} {2} {3}", currentConfig.PrintConfig(), isAutoUpdate, scheduledDayOfWeek, scheduledTime), LoggerEntryType.Information);
            // Any difference in the three cached fields counts. For example, the same day and flag
            // but 03:00 instead of 02:00 returns true.
            return (currentConfig.EnableAutoUpdate != isAutoUpdate ||
                currentConfig.ScheduledDayOfWeek != scheduledDayOfWeek ||
                currentConfig.ScheduledTime != scheduledTime);
        }

        /// <summary>
        /// Verifies if existing schedule exists and can be deleted
        /// Deletes the schedule if it is deleted from config
        /// </summary>
        /// <param name="currentConfig"></param>
        /// <returns></returns>
        public virtual bool CanDeleteSchedule(DotNetAgent.BasicTypes.Config.IUpdaterConfig currentConfig) {
            if (currentConfig == null) return false;
            if (!IsUpdateScheduled()) return false;

            LogEvent(String.Format(" {0} {1} ", isAutoUpdate, currentConfig.EnableAutoUpdate), LoggerEntryType.Information);
            // Only the auto-update flag decides deletion; day and time changes are left to
            // CanChangeSchedule.
            return (isAutoUpdate != currentConfig.EnableAutoUpdate);
        }

        /// <summary>
        /// Deletes scheduled task and cancels the schedule
        /// </summary>
        public virtual void DeleteSchedule() {
            try {
                // Defaults to reporting a cancellation, which is sent even when no installer
                // exists and no task was deleted.
                int lastKnownError = SCHEDULE_CANCELLED;
                string exceptionInfo = String.Empty;

                if (IsUpdateScheduled()) {
                    int result = DeleteScheduledTask();
                    // Exit code 0 or ERROR_TASK_NOT_FOUND (1) both leave the status as cancelled.
                    // Any other code becomes SCHEDULE_FAILED with the code in the message.
                    if (result != 0 && result != ERROR_TASK_NOT_FOUND) {
                        lastKnownError = SCHEDULE_FAILED;
                        exceptionInfo = String.Format("Deleting Scheduler task exited with the following error code : {0}", result);
                    }
                }

                UpdateStatus(lastKnownError, exceptionInfo);
            } catch (System.Exception e) {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("[EXCEPTION] in deleting scheduled tasks: {0}", new object[] { e.Message });
            }
        }

        /// <summary>
        /// Deletes the update scheduled task
        /// </summary>
        /// <returns> Exits with 0 if the task is successfully deleted, otherwise non-zero value</returns>
        private int DeleteScheduledTask() {
            string schtasksFile = "schtasks.exe";
            // /F deletes without a confirmation prompt. The task name carries the same bitness
            // suffix that LaunchUpdater passes when it registers the task.
            string schtasksFileParams = string.Format("/Delete /TN {0}{1} /F", "CalteRioDotNetAgentUpdater", ((IntPtr.Size == 8) ? "x64" : "x86"));
            string outputInfo = string.Empty;

            // Runs schtasks from the system directory and hands its exit code back to
            // DeleteSchedule and InitializeService.
            int exitCode = AutoUpdateBaseView.LaunchExe(schtasksFile, schtasksFileParams, Environment.GetFolderPath(Environment.SpecialFolder.System), out outputInfo, true, true);
            WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.InfoFormat("Deleting updater task completed with '{0}' exit code", new object[] { exitCode });
            // The tool output is logged only in protected debug mode; this line needs
            // configManager to be set.
            if (configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().ProtectedDebugMode)
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.DebugFormat("Deleter output : {0}", new object[] { outputInfo });
            return exitCode;
        }

        /// <summary>
        /// Verifies if msi file exists on the disk to check schedule existence
        /// </summary>
        /// <returns></returns>
        public virtual bool IsUpdateScheduled() {
            // A pending update is inferred only from a non-empty installer file; the task
            // scheduler itself is not queried.
            return IsValidAgentFile();
        }

        /// <summary>
        /// Clear the schedules and removes the downloaded installer
        /// </summary>
        public virtual void Reset() {
            // Order matters. DeleteSchedule must run while the installer still exists so that it
            // deletes the task, and Cleanup runs last because it removes that installer.
            DeleteSchedule();
            ResetSchedule();
            LogEvent(String.Format("Current config after reset: {0} {1} {2} {3}", isAutoUpdate, scheduledTime, scheduledDayOfWeek, (updateInfo != null) ? updateInfo.UpdateVersion : "null"));
            // Forces the baseline version even when ResetSchedule skipped it because the installer
            // was still present.
            SetUpdateVersion("7.3");
            Cleanup();
        }

        /// <summary>
        /// Gets the update version from the <paramref name="data"/> Hashtable
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual string GetUpdateVersion(Hashtable data) {
            // Returns an empty string for null data or a missing key, and
            // SetUpdateVersion(Hashtable) ignores an empty string.
            string version = String.Empty;
            if (data == null) return version;

            if (data.ContainsKey("agent_update_available"))
                version = Convert.ToString(data["agent_update_available"]);

            return version;
        }

        /// <summary>
        /// Verifies if an update is availble. Also validates if the <paramref name="data"/> contains the 
        /// required information to schedule the update.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="currentConfig"></param>
        /// <returns></returns>
        public virtual bool CanScheduleUpdate(Hashtable data, DotNetAgent.BasicTypes.Config.IUpdaterConfig currentConfig) {
            // Only the presence of the three keys is checked; the version is logged but never
            // compared with the current one.
            if (data == null || currentConfig == null)
                return false;

            if (!data.ContainsKey("agent_update_available")) {
                LogEvent("Cannot schedule update. Update available key not present.", LoggerEntryType.Warning);        
                return false;
            }
            if (!data.ContainsKey("agent.download.path"))
            {
                LogEvent("Cannot schedule update. Download path key not present.", LoggerEntryType.Warning);
                return false;
            }
            if (!data.ContainsKey("agent.checksum"))
            {
                LogEvent("Cannot schedule update. Checksum key not present.", LoggerEntryType.Warning);
                return false;
            }

            string version = Convert.ToString(data["agent_update_available"]);
            LogEvent(String.Format("Update version: {0}; Current version : {1}", version,
                (updateInfo != null) ? updateInfo.UpdateVersion : "updateinfo is NULL"));
            string downloadpath = data["agent.download.path"] as string;
            LogEvent("Update available from : " + downloadpath);
            
            return true;
        }

        /// <summary>
        /// Cleans up by removing old installer files and update state file 
        /// </summary>
        protected virtual void Cleanup() {
            try {
                // Removes the installer for the current bitness, then both bitness variants so a
                // file left by the other bitness is removed too.
                if (File.Exists(updaterAgentFile)) {
                    File.Delete(updaterAgentFile);
                    LogEvent("Cleanup of old updater completed");
                }

                string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string updaterFile = Path.Combine(commonPath, "DotNetAgentUpdater" + "x64" + ".msi");
                // This local holds the x86 installer path and hides the field of the same name.
                string updaterInfoFile = Path.Combine(commonPath, "DotNetAgentUpdater" + "x86" + ".msi");
                if (File.Exists(updaterFile)) {
                    File.Delete(updaterFile);
                }
                if (File.Exists(updaterInfoFile)) {
                    File.Delete(updaterInfoFile);
                }

                // Persists the current update state. If updateInfo is null, the exception is
                // caught and logged as a cleanup failure.
                updateInfo.Save();
            } catch (Exception e) {
                LogEvent(String.Format("Clearing old backups failed : {0}", e), LoggerEntryType.Error); 
            }
        }

        /// <summary>
        /// Updates cached values of schedule time and instance id using new config
        /// </summary>
        /// <param name="configManager"></param>
        protected virtual bool UpdateConfig(DotNetAgent.BasicTypes.Config.IConfigurationManager configManager) {
            // Starts true so that, if the config cannot be refreshed or read, the caller still
            // proceeds as if it changed.
            bool isChanged = true;
            try {
                // Refreshing before reading makes values edited on disk since the last call
                // visible.
                configManager.RefreshConfiguration();

                bool tempAutoUpdate = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IUpdaterConfig>().EnableAutoUpdate;
                DateTime tempScheduledTime = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IUpdaterConfig>().ScheduledTime;
                DayOfWeek tempScheduledDay = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IUpdaterConfig>().ScheduledDayOfWeek;

                isChanged = (isAutoUpdate != tempAutoUpdate);
                isChanged = isChanged || (scheduledTime != tempScheduledTime) || (scheduledDayOfWeek != tempScheduledDay);

                // The cache is overwritten only on change. For example, flag true, Monday and
                // 02:00 cached while Monday and 03:00 are read returns true and stores 03:00.
                if (isChanged) {
                    isAutoUpdate = tempAutoUpdate;
                    scheduledTime = tempScheduledTime;
                    scheduledDayOfWeek = tempScheduledDay;
                }

            } catch (Exception e) {
                LogEvent("Exception in updating config : " + e, LoggerEntryType.Error);
            }
            return isChanged;
        }

        /// <summary>
        /// Starts updater process to initiate update
        /// Prepares updater dictionary and passes the dictionary for 
        /// further process
        /// </summary>
        protected virtual void StartUpdater() {
            try {
                Dictionary<string, string> updateDictionary = GetUpdateDictionary();
                // A null dictionary means no download URL could be obtained, which
                // GetUpdateDictionary has already logged.
                if (updateDictionary == null) return;

                InvokeUpdate(updateDictionary);

            } catch (Exception e) {
                LogEvent("Update failed : " + e.ToString(), LoggerEntryType.Error);
            }
        }

        /// <summary>
        /// Invokes the update using the AutoUpdate Update DLL
        /// </summary>
        /// <param name="updateDictionary"></param>
        protected virtual void InvokeUpdate(Dictionary<string, string> updateDictionary) {
            // Both handlers are attached before DownloadNew so that this download's completion and
            // log events reach this class.
            AgentUpdaterView view = new AgentUpdaterView(updateDictionary);
            view.DownloadCompleted += view_DownloadCompleted;
            view.LogEvent += view_LogEvent;

            view.DownloadNew(); // download and process updates
        }

        /// <summary>
        /// Logs the event of AutoUpdate library
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void view_LogEvent(object sender, LogEventArgs e) {
            // Anything that is not an error or a warning, including unknown types, is logged as
            // information.
            LoggerEntryType loggerType = LoggerEntryType.Information;
            switch (e.EventType) {
                case EventLogType.Error: loggerType = LoggerEntryType.Error; break;
                case EventLogType.Warning: loggerType = LoggerEntryType.Warning; break;
            }

            LogEvent(e.EventMessage, loggerType);
        }

        /// <summary>
        /// Prepares the dictionary to be provided for the update process
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<string, string> GetUpdateDictionary() {
            // Request body sent along with the download request. It has the same type and
            // status-code shape that GetAgentUpdateUri posts in collector mode.
            Hashtable data = new Hashtable();
            data["type"] = AgentUtility.ProcessType;
            data["status-code"] = "AGENT_REQUEST";
            string uriData = JSONAdaptor.JSONFormatter.Instance.ToJSON(data);

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary["autocopy"] = true.ToString();
            // The download target is the same path that IsValidAgentFile, the checksum check and
            // the signature check later examine.
            dictionary["filename"] = updaterAgentFile;
            dictionary["params"] = UPDATE_INSTALLER_ARGS;
            // Proxy settings are packed into a single user:password@host:port string for the
            // library.
            if (configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.IsBehindProxy) {
                string proxyUser = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.ProxyAuthUser.ToString();
                string proxyPassword = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.ProxyAuthPassword.ToString();
                string plainTextPassword = string.Empty;
                // The stored proxy password is decrypted with the license key. If decryption
                // throws, the stored value is passed unchanged, and with no user or password the
                // password part stays empty.
                if (!string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(proxyPassword)) {
                    try {
                        plainTextPassword = PasswordConverter.DecryptPasswordAES(proxyPassword, configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.LicenseKey.ToString(), "");
                    }
                    catch (Exception) {
                        plainTextPassword = proxyPassword;
                    }
                }
                dictionary["proxy.config"] = proxyUser + ":" + plainTextPassword + "@" + configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.ProxyServerHost.ToString()
                    + ":" + configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.ProxyServerPort.ToString();
            }
            string licenkey =  configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo.LicenseKey;
            // Also sets agentCheckSumUrl as a side effect. An empty result aborts the whole update
            // by returning null.
            string agentIp = GetAgentUpdateUri();
            LogEvent(String.Format(".NET Agent download URL is {0}.", ((String.IsNullOrEmpty(agentIp)) ? "empty." : agentIp) ));

            if (String.IsNullOrEmpty(agentIp)) return null;
            
            dictionary["uri"] = agentIp;
            dictionary["servicename"] = AgentUtility.NewAgentServiceName;
            dictionary["uridata"] = uriData;
            dictionary["version"] = "7.3.1";
            dictionary["debug.enabled"] = DotNetAgent.Util.AgentUtility.IsDebugEnvironment(licenkey).ToString();
            return dictionary;
        }

        /// <summary>
        /// Initiates updater activities once the download process is complete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void view_DownloadCompleted(object sender, EventArgs e) {
            // Only a view that carries its config is processed; any other sender is ignored.
            AgentUpdaterView view = sender as AgentUpdaterView;

            if (view == null || view.Config == null) return;
            try {
                // A non-zero error from the download library is reported unchanged through
                // UpdateErrorStatus, which also resets the schedule cache.
                int lastError = view.GetLastError();
                string exceptionMessage = view.GetExceptionMessage();

                LogEvent(String.Format("Updater last known error : ({0})\t {1}", lastError, exceptionMessage));

                if (lastError != 0) {
                    UpdateErrorStatus(lastError, exceptionMessage);
                    return;
                }

                // Checks run in a fixed order: file present and non-empty, then checksum, then
                // signature. Each failure reports code 2 through UpdateErrorStatus. The checksum
                // and signature checks also delete the installer, so IsUpdateScheduled is false
                // afterwards.
                if (!IsValidAgentFile()) {
                    lastError = 2;
                    exceptionMessage = String.Format("Invalid msi file : {0}", view.Config.FileName);
                    UpdateErrorStatus(lastError, exceptionMessage);
                    return;
                }

                // Verify archive checksum
                if (!ChecksumValidateSuccess()) {
                    lastError = 2;
                    exceptionMessage = "Agent checksum verification failed.";
                    UpdateErrorStatus(lastError, exceptionMessage);
                    return;
                }

                if (!VerifyAuthenticodeSignature()) {
                    lastError = 2;
                    exceptionMessage = "Agent Authenticode signature verification failed. The MSI is not signed by the expected publisher.";
                    UpdateErrorStatus(lastError, exceptionMessage);
                    return;
                }
                // Success is reported as code 0, DOWNLOAD_SUCCESS, before scheduling.
                // LaunchUpdater then reports UPDATE_SCHEDULED or SCHEDULE_FAILED.
                UpdateStatus(lastError, exceptionMessage);
                LaunchUpdater(view.Config.FileName);
            } catch (Exception ex) {
                LogEvent(String.Format("Exception in downloading and scheduling update : {0}", ex), LoggerEntryType.Error); 
            }
        }

        /// <summary>
        /// Verifies the checksum of the downloaded msi
        /// file against the checksum value received with the update parameters
        /// </summary>
        /// <returns>true if the checksum validation is successful, else false.</returns>
        protected virtual bool ChecksumValidateSuccess()
        {
            bool csFlag = false;
            try
            {
                // Hashes the installer on disk. The expected value comes from
                // SetAgentCheckSumValue, not from agentCheckSumUrl.
                string downloadedAgentCheckSum = AgentUtility.GetCheckSumValue(updaterAgentFile);
                //Compare the checksum values and do the installation if the checksums matches
                LogEvent("Checksum from exporter: " + agentCheckSumValue);
                LogEvent("Checksum of downloaded agent: " + downloadedAgentCheckSum);
                // The comparison ignores case and surrounding whitespace, so an upper-case digest
                // with a trailing newline still matches its lower-case form.
                if (downloadedAgentCheckSum.ToLower().Trim() == agentCheckSumValue.ToLower().Trim())
                {
                    LogEvent("Checksum validation successful..");
                    csFlag = true;
                }
                else
                {
                    LogEvent("Checksum validation failed..", LoggerEntryType.Error);
                    csFlag = false;
                    // Deleting the installer here makes IsUpdateScheduled false for later calls.
                    Cleanup();
                }
            }
            catch(Exception checkSumException) {
                // An exception, such as a missing file, leaves the result false but does not run
                // Cleanup.
                LogEvent(String.Format("Error in Checksum validation : {0}", checkSumException), LoggerEntryType.Error); 
            }
            return csFlag;
        }

        /// <summary>
        /// Verifies the Authenticode digital signature of the downloaded MSI file
        /// Ensures the MSI is signed by the expected publisher and is unmodified
        /// </summary>
        /// <returns>true if signature verification is successful, else false.</returns>
        [SecuritySafeCritical]
        protected virtual bool VerifyAuthenticodeSignature()
        {
            bool signatureValid = false;
            try
            {
                string resultMessage;
                // Verification is delegated to AuthenticodeVerifier with the expected publisher
                // name, and resultMessage carries the reason for a failure.
                signatureValid = AuthenticodeVerifier.VerifyMsiSignature(updaterAgentFile, "EVDEZA Corporation Private Limited", out resultMessage);
                
                if (signatureValid)
                {
                    LogEvent("Authenticode signature verification successful.");
                }
                else
                {
                    LogEvent("Authenticode signature verification failed: " + resultMessage, LoggerEntryType.Error);
                    Cleanup(); // Delete the invalid MSI file
                }
            }
            catch (Exception signatureException)
            {
                // An exception also returns false but, unlike a rejected signature, leaves the
                // file in place.
                LogEvent(String.Format("Error in Authenticode verification: {0}", signatureException), LoggerEntryType.Error); 
            }
            return signatureValid;
        }

        /// <summary>
        /// Handles error state of downloaded agent 
        /// </summary>
        /// <param name="lastKnownError"></param>
        /// <param name="exceptionInfo"></param>
        protected virtual void UpdateErrorStatus(int lastKnownError, string exceptionInfo) {
            // The cache is cleared first, so a later ScheduleUpdate sees the next config as a
            // change. If the installer is gone, the version is also reset to the baseline.
            ResetSchedule();
            UpdateStatus(lastKnownError, exceptionInfo);
        }

        /// <summary>
        /// sends updateInfo to collector || local log
        /// </summary>
        /// <param name="lastKnownError"></param>
        /// <param name="exceptionInfo"></param>
        protected virtual void UpdateStatus(int lastKnownError, string exceptionInfo) {
            try {
                Hashtable data = new Hashtable();
                string updateStatus = string.Empty;
                string statusMessage = string.Empty;
                data["type"] = AgentUtility.ProcessType;
                // Maps the numeric code to a status string. For example, 12 or 2 falls to the
                // default case and gives ERROR_OCCURRED with the message, or "Unknown error" when
                // the message is empty. Only UPDATE_SCHEDULED and the default case carry a
                // message.
                switch (lastKnownError) {
                    case 0: //No error
                        updateStatus = "DOWNLOAD_SUCCESS";
                        break;
                    case INVALID_SCHEDULE: //upgrade forced but schedule time has passed
                        updateStatus = "ERROR_INVALID_SCHEDULE";
                        break;
                    case SCHEDULE_CANCELLED: //scheduled cancelled
                        updateStatus = "SCHEDULE_CANCELLED";
                        break;
                    case UPDATE_SCHEDULED:  //update scheduled
                        updateStatus = "UPDATE_SCHEDULED";
                        statusMessage = exceptionInfo;
                        break;
                    default:
                        updateStatus = "ERROR_OCCURRED";
                        statusMessage = string.IsNullOrEmpty(exceptionInfo) ? "Unknown error" : exceptionInfo;
                        break;
                }

                //send information to collector

                LogEvent("Update status is : " + updateStatus);
                //Data is constructed with the data format. 
                data["status-code"] = updateStatus;
                data["status-message"] = statusMessage;

                // Exporter mode sends one combined payload. Otherwise the same data goes to the
                // collector once per agent instance ID found on disk, and nothing is sent when
                // there are no IDs. Either way the status is saved locally afterwards unless an
                // exception occurs.
                if (configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService) {
                    LogEvent("Connecting exporter to update the status.", LoggerEntryType.Information);
                    string connectInfoPayload = GetConnectInfoPayload(data, configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().CollectorInfo);
                    LogEvent("Update status Payload : " + connectInfoPayload);
                    DotNetAgent.AllTraces.TraceProcessorConnector.Connect(configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>(), connectInfoPayload, null);
                }
                else {
                    List<string> instanceIdList = GetInstanceIdList();
                    foreach (string agentInstanceId in instanceIdList)
                    {
                        DotNetAgent.Communication.AgentUrlBuilder urlBuilder = GetUpdateUri(agentInstanceId);
                        SendStatus(agentInstanceId, urlBuilder, data);
                    }
                }

                // save update status
                SaveStatus(lastKnownError, statusMessage);
            } catch (Exception e) {
                LogEvent(String.Format("Exception while updating collector status : {0}", e), LoggerEntryType.Error); 
            }
        }

        protected List<string> GetInstanceIdList()
        {
            List<string> instanceIdList = new List<string>();
            try
            {
                // Collects agent folders from both roots returned by AgentUtility and skips a root
                // that does not exist.
                string dotnetAgentPath = AgentUtility.GetDotNetAgentPath();
                string dotnetcoreAgentPath = AgentUtility.GetDotNetCoreAgentPath();
                List<string> coreDotnetFoldersList = new List<string>();
                if (Directory.Exists(dotnetAgentPath))
                {
                    coreDotnetFoldersList = AgentInstanceUtility.GetFolders(dotnetAgentPath);
                }
                if (Directory.Exists(dotnetcoreAgentPath))
                {
                    List<string> coreNetFoldersList = AgentInstanceUtility.GetFolders(dotnetcoreAgentPath);
                    coreDotnetFoldersList.AddRange(coreNetFoldersList);
                }

                foreach (string agentCoreFolder in coreDotnetFoldersList)
                {
                    // Each folder's info file supplies its instance_id. Folders without the file
                    // or with an empty ID are skipped, and duplicate IDs are kept.
                    string agentInfoFilePath = Path.Combine(agentCoreFolder, "calterio.net.info");
                    if (File.Exists(agentInfoFilePath))
                    {
                        PropertyFileReader agentInfoProperties = PropertyFileReader.ReadFromFile(agentInfoFilePath);
                        string agentProcessInstanceId = agentInfoProperties.GetStringProperty("instance_id", "");
                        if(agentProcessInstanceId != "") {
                            instanceIdList.Add(agentProcessInstanceId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After an exception, the IDs gathered so far are still returned.
                LogEvent(String.Format("Exception while Getting InstanceIdList {0}", e), LoggerEntryType.Error);
            }
            return instanceIdList;
        }


        /// <summary>
        /// Sets the value of updateInfo.lastKnowError to lastKnownError and
        /// persists it to updateInfo.ver file if it has changed
        /// </summary>
        /// <param name="lastKnownError"></param>
        protected virtual void SaveStatus(int lastKnownError, string statusMsg) {
            // Writes only when the status code differs, so repeating the same code with a new
            // message does not change the saved message.
            if (updateInfo != null && updateInfo.UpdateStatus != lastKnownError) {
                updateInfo.SetStatus(lastKnownError);
                updateInfo.SetExceptionInfo(statusMsg);
                updateInfo.Save();
            }
        }

        /// <summary>
        /// Builds the exporter payload {misc_info: {application.type, hostname}, agent_update_info:
        /// {data: collectorData, result: true}}. If building fails it returns an empty string.
        /// </summary>
        protected string GetConnectInfoPayload(Hashtable collectorData, DotNetAgent.BasicTypes.Config.ICollectorInfo collectorInfo)
        {
            string payload = string.Empty;
            try
            {
                Hashtable connectInfoProperties = new Hashtable();

                Hashtable miscInfo = GetMiscInfo(collectorInfo);
                connectInfoProperties.Add("misc_info", miscInfo);

                Hashtable agentUpdateInfo = GetAgentUpdateInfo(collectorData);
                connectInfoProperties.Add("agent_update_info", agentUpdateInfo);

                payload = JSONAdaptor.JSONFormatter.Instance.ToJSON(connectInfoProperties);
            }
            catch (Exception e)
            {
                LogEvent(String.Format("Exception while getting connect info. {0}", e), LoggerEntryType.Error);
            }
            return payload;
        }

        private Hashtable GetMiscInfo(DotNetAgent.BasicTypes.Config.ICollectorInfo collectorInfo)
        {
            Hashtable miscInfo = new Hashtable();
            // A null collectorInfo yields an empty table. Of the four values from
            // GetAgentHostTypeAndName, only the hostname is used.
            if (collectorInfo != null)
            {
                string protocol; bool httpsProtocol; string hostname; bool IsPartnerID;
                DotNetAgent.Util.AgentUtility.GetAgentHostTypeAndName(out httpsProtocol, out protocol, out hostname, out IsPartnerID);
                miscInfo.Add("application.type", DotNetAgent.BasicTypes.Communication.ApplicationType.DOTNET.ToString());
                miscInfo.Add("hostname", hostname);
            }
            return miscInfo;
        }

        private Hashtable GetAgentUpdateInfo(Hashtable collectorData)
        {
            Hashtable agentUpdateInfo = new Hashtable();
            agentUpdateInfo.Add("data", collectorData);
            agentUpdateInfo.Add("result", true);

            return agentUpdateInfo;
        }

        /// <summary>
        /// Sends the agent update status to the server
        /// </summary>
        /// <param name="agentInstanceId"></param>
        /// <param name="agentUrlBuilder"></param>
        /// <param name="collectorData"></param>
        protected virtual object SendStatus(string instanceId, DotNetAgent.Communication.AgentUrlBuilder agentUrlBuilder, Hashtable collectorData) {
            object responseObj = null;
            try {
                DotNetAgent.BasicTypes.Config.IAgentConfig config = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>();
                DotNetAgent.BasicTypes.Config.ICollectorInfo collectorInfo = config.CollectorInfo;
                System.Net.IWebProxy proxyObj = null;
                // The proxy is built from the collector settings only when one is configured, and
                // the license key is passed with the stored credentials.
                if (collectorInfo.IsBehindProxy) {
                    proxyObj = DotNetAgent.Communication.HttpSendData.GetWebProxy(collectorInfo.ProxyServerHost, collectorInfo.ProxyServerPort, collectorInfo.ProxyAuthUser, collectorInfo.ProxyAuthPassword, collectorInfo.LicenseKey);
                }
                bool isHTTPS = collectorInfo.IsHTTPS;

	            string jsonData = JSONAdaptor.JSONFormatter.Instance.ToJSON(collectorData);
                
                if (jsonData != null) LogEvent("Status to be sent : " + jsonData);
                else LogEvent("Jsondata is null");
                DotNetAgent.Communication.HttpSendResult httpSendResult = DotNetAgent.Communication.HttpSendData.Send(agentUrlBuilder, jsonData, isHTTPS, proxyObj, false);
                responseObj = httpSendResult.ResponseObject;
                LogEvent("Data sent to collector");

                // A Hashtable response is serialized back to JSON for the log; any other object is
                // logged through ToString.
                string responseObjJsonData = (responseObj != null) ? responseObj.ToString() : string.Empty;
                if (responseObj is System.Collections.Hashtable)
                {
                    responseObjJsonData = JSONAdaptor.JSONFormatter.Instance.ToJSON(responseObj);
                }

                if (responseObj != null) LogEvent("Response recieved from server : " + responseObjJsonData);
                else LogEvent("No response after updating status");
            } catch (Exception e) {
                LogEvent(String.Format("Exception while sending status to {0}", e), LoggerEntryType.Error);
            }
            // Returns the raw response object, or null if sending failed.
            return responseObj;
        }

        /// <summary>
        /// Gets the uri for the downloading the agent
        /// </summary>
        /// <returns></returns>
        protected virtual string GetAgentUpdateUri() {
            string agentDownloadUri = string.Empty;
            DotNetAgent.BasicTypes.Config.IAgentConfig agentConfig = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>();
            try {
                // Exporter mode builds both URLs locally from the exporter host, the file port and
                // the path cached by SetAgentDownloadPath, with no request made. The checksum URL
                // appends a fixed installer file name and .sha256.
                if (agentConfig.AgentCommunicationMode == DotNetAgent.BasicTypes.Communication.CommunicationMode.ExporterService) {
                    agentDownloadUri = string.Format("http://{0}:{1}/{2}", agentConfig.CollectorInfo.ExporterHost, agentConfig.CollectorInfo.ExporterFilePort, agentDownloadPath);
                    agentCheckSumUrl = String.Format("http://{0}:{1}/{2}/{3}.sha256", agentConfig.CollectorInfo.ExporterHost, agentConfig.CollectorInfo.ExporterFilePort, 
                        agentDownloadPath, "calterio-dotnetagent.msi");
                }
                else {
                    // Collector mode asks the collector for the download location, using the
                    // instance ID set by SetInstanceId.
                    DotNetAgent.Communication.AgentUrlBuilder urlBuilder = GetUpdateUri(instanceId);
                    System.Net.IWebProxy proxyObj = null;
                    DotNetAgent.BasicTypes.Config.ICollectorInfo collectorInfo = agentConfig.CollectorInfo;
                    if (collectorInfo.IsBehindProxy) {
                        proxyObj = DotNetAgent.Communication.HttpSendData.GetWebProxy(collectorInfo.ProxyServerHost, collectorInfo.ProxyServerPort, collectorInfo.ProxyAuthUser, collectorInfo.ProxyAuthPassword, collectorInfo.LicenseKey);
                    }
                    Hashtable data = new Hashtable();
                    data["type"] = AgentUtility.ProcessType;
                    data["status-code"] = "AGENT_REQUEST";
                    string jsonData = JSONAdaptor.JSONFormatter.Instance.ToJSON(data);
                    if (jsonData != null) LogEvent("Status to be sent : " + jsonData);
                    else LogEvent("Jsondata is null");
                    DotNetAgent.Communication.HttpSendResult res = DotNetAgent.Communication.HttpSendData.Send(urlBuilder, jsonData, collectorInfo.IsHTTPS, proxyObj, false);
                    Hashtable resultHT = res?.ResponseObject as Hashtable;
                    // The response must be a table whose data table holds download_url and
                    // checksum_url. Anything else throws, and the method then returns an empty
                    // string.
                    if (resultHT == null || !resultHT.ContainsKey("data")) throw new Exception("Invalid response from collector");
                    Hashtable dataHT = resultHT["data"] as Hashtable;
                    agentDownloadUri = (dataHT?["download_url"]) as string;
                    agentCheckSumUrl = (dataHT?["checksum_url"]) as string;
                    // Both URLs are moved onto the configured APM host and port, keeping only
                    // their paths.
                    agentCheckSumUrl = BuildAgentUrl(agentConfig, agentCheckSumUrl);
                    agentDownloadUri = BuildAgentUrl(agentConfig, agentDownloadUri);
                    if (!String.IsNullOrEmpty(agentCheckSumUrl)) LogEvent("checkSumUri " + agentCheckSumUrl);
                }
            } catch (Exception e) {
                LogEvent("Exception while sending status: " + e.ToString(), LoggerEntryType.Error); 
                return String.Empty;
            }
            return agentDownloadUri;
        }

        private string BuildAgentUrl(DotNetAgent.BasicTypes.Config.IAgentConfig config, string uri) {
            // Returns an empty string for a missing URL, which GetUpdateDictionary treats as no
            // update available.
            if (String.IsNullOrEmpty(uri)) return String.Empty;

            // Only AbsolutePath of the given URL is kept; scheme, host, port and query come from
            // the collector settings, with https when IsHTTPS is set. A relative URI throws here,
            // and GetAgentUpdateUri catches that.
            Uri url = new Uri(uri);
            DotNetAgent.Communication.AgentUrlBuilder urlBuilder = new DotNetAgent.Communication.AgentUrlBuilder((config.CollectorInfo.IsHTTPS) ? "https" : "http",
                        config.CollectorInfo.ApmHost, config.CollectorInfo.ApmPort, url.AbsolutePath);
            return urlBuilder.ToString();
        }

        /// <summary>
        /// Launches agent updater
        /// Schedules the updater as per the schedule time and
        /// provided parameters
        /// </summary>
        /// <param name="updateViewConfigFile"></param>
        protected virtual void LaunchUpdater(string updateViewConfigFile) {
            // When the file is missing, nothing is scheduled and no status is reported.
            if (String.IsNullOrEmpty(updateViewConfigFile) || !File.Exists(updateViewConfigFile)) {
                return;
            }

            DateTime updateDate = DateTime.Now;
            // Convert.ToDateTime on a DateTime returns the same value, so timeOfDay is just
            // scheduledTime.
            DateTime timeOfDay = Convert.ToDateTime(scheduledTime);

            if (isAutoUpdate) {
                // Days until the next scheduled weekday. For example, Wednesday (3) scheduled on a
                // Friday (5) gives (3 + 7 - 5) % 7 = 5.
                int daysToAdd = ((int)scheduledDayOfWeek + 7 - (int)DateTime.Now.DayOfWeek) % 7;

                // The current weekday counts only if its scheduled time is still ahead; otherwise
                // the run moves a full week on.
                if (daysToAdd == 0 && timeOfDay.TimeOfDay < DateTime.Now.TimeOfDay)
                    daysToAdd = 7;

                // Only the date part of updateDate reaches the command; the time is passed
                // separately from scheduledTime.
                updateDate = DateTime.Now.AddDays(daysToAdd);
            } else {
                // A manual update runs once at the configured date and time, which ScheduleUpdate
                // has already checked is in the future.
                updateDate = timeOfDay;
            }

            // The date is written in the pattern that GetDateFormat derives from the current
            // culture.
            string dateFormat = GetDateFormat();

            // The installer path and the installer arguments are quoted because they can contain
            // spaces. The task name must match the one DeleteScheduledTask removes.
            string schtasksParameters = String.Format("{0} {1} \"{2}\" \"{3}\" {4}", //timeOfDay, updateDate, updateViewConfigFile, UPDATE_INSTALLER_ARGS, task name
                scheduledTime.ToString(TIME_FORMAT),
                updateDate.ToString(dateFormat),
                updateViewConfigFile,
                UPDATE_INSTALLER_ARGS,
                String.Format("{0}{1}", "CalteRioDotNetAgentUpdater", ((IntPtr.Size == 8) ? "x64" : "x86"))
                );
            string outputInfo = string.Empty;
            // Runs the batch file from the application base directory and uses its exit code as
            // the scheduling result.
            int exitCode = AutoUpdateBaseView.LaunchExe("autoUpdaterTask.bat", schtasksParameters, AppDomain.CurrentDomain.BaseDirectory, out outputInfo, true, true);
            if (configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().ProtectedDebugMode)
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.DebugFormat("Updater output : {0}", new object[] { outputInfo });

            //Analysing where we are doing with the error code and also get details on creation failure.
            string exceptionInfo = String.Empty;
            int lastKnownError = UPDATE_SCHEDULED;

            // A failed registration clears the schedule cache. A successful one stores the
            // schedule as yyyy/MM/dd HH:mm text in updateInfo and also sends that text as the
            // status message.
            if (exitCode != 0) {
                lastKnownError = SCHEDULE_FAILED;
                exceptionInfo = string.Format("Adding Scheduler task failed with the following error code : {0}.", exitCode);
                LogEvent(exceptionInfo, LoggerEntryType.Error);
                ResetSchedule();
            } else {  //Update Scheduled successfully
                LogEvent(string.Format("Update Scheduled on {0} at {1} hrs successfully", updateDate, scheduledTime));
                exceptionInfo = string.Format("{0} {1}", updateDate.ToString(SCHEDULE_DATE_FORMAT), scheduledTime.ToString(TIME_FORMAT));
                updateInfo.SetSchedule(exceptionInfo);
            }

            UpdateStatus(lastKnownError, exceptionInfo);
        }

        /// <summary>
        /// Gets the update Uri for the given instance id and license key
        /// as per HTTPS protocol
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        protected virtual DotNetAgent.Communication.AgentUrlBuilder GetUpdateUri(string instanceId) {
            DotNetAgent.Communication.AgentUrlBuilder urlBuilder = null;

            // Returns null when the service has not been initialized.
            if (configManager == null) {
                LogEvent("config manager not initialized", LoggerEntryType.Error);
                return urlBuilder;
            }

            DotNetAgent.BasicTypes.Config.IAgentConfig agentConfig = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>();

            // The protocol falls back to https unless the config declares one, in which case the
            // agent settings' HttpsProtocol flag decides.
            string httpProtocol = (agentConfig.IsProtocolAvailable) ? (((DotNetAgent.BasicTypes.Config.IAgentSettingsConfig)agentConfig).HttpsProtocol ? "https" : "http") : ("https");

            string resource = String.Empty;
            LogEvent("Agent current configuration : " + ((agentConfig != null && agentConfig.CollectorInfo != null) ? "license key configured" : "null"), LoggerEntryType.Information);

            // The same resource serves the download request and the status posts, differing only
            // in the instance ID.
            resource = String.Format("/arh/downloadupdate?license.key={0}&instance_id={1}", agentConfig.CollectorInfo.LicenseKey, instanceId);

            return new DotNetAgent.Communication.AgentUrlBuilder(httpProtocol, agentConfig.CollectorInfo.ApmHost, agentConfig.CollectorInfo.ApmPort, resource.ToString());
        }

        #region utility methods

        /// <summary>
        /// Clears-off sheduler info
        /// </summary>
        protected virtual void ResetSchedule() {
            // Restores the same defaults as the field initializers.
            isAutoUpdate = false;
            scheduledDayOfWeek = DayOfWeek.Sunday;
            scheduledTime = DateTime.MinValue;
            // The version goes back to the baseline only when no installer remains, so a
            // downloaded update stays pending.
            if (!IsUpdateScheduled()) SetUpdateVersion("7.3");
        }

        /// <summary>
        /// Verifies the update installer file
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsValidAgentFile() {
            bool responseFlag = false;
            try {
                FileInfo msiInfo = new FileInfo(updaterAgentFile);
                // A zero-length file counts as absent, so an empty file left by an interrupted
                // download is never scheduled.
                responseFlag = (msiInfo != null && msiInfo.Exists && msiInfo.Length > 0);
            } catch (Exception e) {
                LogEvent(String.Format("exception reading msi file info : {0}", e), LoggerEntryType.Error); 
                responseFlag = false;
            }
            return responseFlag;
        }

        /// <summary>
        /// Logs an event with the provided parameters
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        protected virtual void LogEvent(string message, LoggerEntryType type = LoggerEntryType.Information) {
            // Information maps to DebugFormat and Error to CriticalErrorFormat; Warning and any
            // other type go to WarnFormat.
            switch (type) {
                case LoggerEntryType.Error:
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat(" [{1}] {0}", new object[] { message, serviceDisplayName });
                     break;
                case LoggerEntryType.Information:
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", new object[] { message, serviceDisplayName });
                    break;
                case LoggerEntryType.Warning:
                default:
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.WarnFormat(" [{1}] {0}", new object[] { message, serviceDisplayName });
                    break;
            }
        }

        private string GetDateFormat() {
            // Turns the culture's short date pattern into one of two fixed forms for the
            // scheduling command. format starts as the culture pattern and is returned unchanged
            // when neither test matches.
            string dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            string format = dateFormat;
            try {
                // Dashes become slashes, and each day, month or year run next to a slash is
                // widened to dd, MM or yyyy. For example, M/d/yyyy becomes MM/dd/yyyy, which
                // starts with mm and yields DATE_FORMAT.
                dateFormat = dateFormat.Replace("-", "/");

                Hashtable replaceDatePattern = new Hashtable();
                replaceDatePattern.Add(@"M+/", @"MM/");
                replaceDatePattern.Add(@"/M+", @"/MM");
                replaceDatePattern.Add(@"y+/", @"yyyy/");
                replaceDatePattern.Add(@"/y+", @"/yyyy");
                replaceDatePattern.Add(@"d+/", @"dd/");
                replaceDatePattern.Add(@"/d+", @"/dd");

                foreach (string key in replaceDatePattern.Keys) {
                    Regex reg = new Regex(key);
                    dateFormat = reg.Replace(dateFormat, replaceDatePattern[key].ToString());
                }
                // A pattern that starts with days, such as dd.MM.yyyy, gives dd/MM/yyyy.
                // yyyy-MM-dd becomes yyyy/MM/dd, matches neither test and is returned in its
                // original form.
                if (dateFormat.ToLower().StartsWith("dd")) {
                    format = "dd/MM/yyyy";
                } else if (dateFormat.ToLower().StartsWith("mm") || dateFormat.ToLower().Equals("yyyy/dd/mm")) {
                    format = DATE_FORMAT;
                }
            } catch (Exception e) {
                // Any failure while rewriting the pattern falls back to month-first.
                format = DATE_FORMAT;
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", new object[] { e.ToString() });
            }
            return format;
        }

        protected virtual void SetAgentDownloadPath(Hashtable data)
        {
            try
            {
                if (data != null)
                {
                    // A missing key keeps the path from an earlier call.
                    if (data.ContainsKey("agent.download.path"))
                    {
                        agentDownloadPath = Convert.ToString(data["agent.download.path"]);
                    }
                }
            }
            catch (Exception e)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", new object[] { e.ToString() });
            }
        }

        protected virtual void SetAgentCheckSumValue(Hashtable data)
        {
            try
            {
                if (data != null)
                {
                    // A missing key keeps the checksum from an earlier call, and that value is
                    // what ChecksumValidateSuccess compares against.
                    if (data.ContainsKey("agent.checksum"))
                    {
                        agentCheckSumValue = Convert.ToString(data["agent.checksum"]);
                    }
                }
            }
            catch (Exception e)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", new object[] { e.ToString() });
            }
        }
        
        /// <summary>
        /// The setters run in the order their values are used: the version gates ScheduleUpdate,
        /// the download path feeds the exporter URL, and the checksum is compared after download.
        /// Each setter skips a missing key, so values from earlier calls can remain.
        /// </summary>
        public virtual void SetUpdateParameters(Hashtable data) {
            try
            {
                SetUpdateVersion(data);
                SetAgentDownloadPath(data);
                SetAgentCheckSumValue(data);
            }
            catch (Exception e)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", new object[] { e.ToString() });
            }
        }

        private void SetUpdateVersion(Hashtable data)
        {
            // An empty or absent version leaves the stored version untouched rather than resetting
            // it.
            if (data == null) return;
            string version = GetUpdateVersion(data);
            if (!string.IsNullOrEmpty(version))
                SetUpdateVersion(version);
        }
        #endregion utility methods
    }
}
