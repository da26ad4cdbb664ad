/// <summary>
/// Class assists in scheduling agent updation
/// and reporting the status as well
/// </summary>
namespace DotNetAgent.AgentService
{
    using System;
    using System.IO;
    using System.Net;
    using System.Diagnostics;
    using WelreRel.DotNetAgent.Logging;
    using DotNetAgent.Communication;
    using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Services;
    using DotNetAgent.Updater;
    using DotNetAgent.Util;
    using System.Collections;
    using JSONAdaptor;
    using DotNetAgent.Config;
    using DotNetAgent.BasicTypes.Config;
    using System.Collections.Generic;

    /// <summary>
    /// Methods to schedule, update and report collector updation
    /// </summary>
    public class UpdateService : IUpdaterService
    {
        #region constants
        public const string ProductCode64 = "{D6871C70-0C3B-4C39-BABC-946D399550D1}";
        public const string ProductCode32 = "{6C198BBF-CACA-4631-A5D3-5F44C92ACB3E}";
        public const string APMUPDATE_URL = "";
        public const string EVSAVOUPDATE_URL = "";
        /// <summary>
        /// These installer arguments go to AgentUpdaterView as its "params" setting in
        /// StartUpdater. LaunchUpdater also passes them, quoted, to autoUpdaterTask.bat.
        /// </summary>
        public const string UPDATE_INSTALLER_ARGS = "/Log apmUpdate.log editconfig=false /quiet";
        public const string METHOD = "POST";
        /// <summary>
        /// DATE_FORMAT builds the date argument given to autoUpdaterTask.bat. SCHEDULE_DATE_FORMAT
        /// together with TIME_FORMAT builds the schedule text stored in updateInfo and sent as the
        /// status message, such as a date followed by "14:30".
        /// </summary>
        public const string DATE_FORMAT = "MM/dd/yyyy";
        public const string SCHEDULE_DATE_FORMAT = "yyyy/MM/dd";
        public const string TIME_FORMAT = "HH:mm";
        /// <summary>
        /// These codes go to the private UpdateStatus. It maps -1, 10 and 11 to their own status
        /// strings and 0 to DOWNLOAD_SUCCESS. 12, 2 and any other value fall to ERROR_OCCURRED.
        /// </summary>
        public const int ERROR_INVALID_SCHEUDLE = -1;
        public const int ERROR_SCHEDULE_CANCELLED = 10;
        public const int ERROR_UPDATE_SCHEDULED = 11;
        public const int ERROR_SCHEDULE_FAILED = 12;
        public const int ERROR_TASK_NOT_FOUND = 1;
        #endregion

        #region private variables
        /// <summary>
        /// These fields cache the updater settings last taken by UpdateConfig. MinValue with Sunday
        /// and false is the cleared state that ResetSchedule restores, and it matches the field
        /// defaults.
        /// </summary>
        private DateTime scheduledTime = DateTime.MinValue;
        private DayOfWeek scheduledDayOfWeek;
        private string sourcePath = string.Empty; 
        /// <summary>
        /// This is the path of the downloaded updater msi. A non-empty file here is all that
        /// IsUpdateScheduled checks.
        /// </summary>
        private string updaterMsiPath = string.Empty;
        private bool isAutoUpdate;
        private string updaterInfoFile = string.Empty;

        /// <summary>
        /// configManager is created in InitializeService and read by UpdateStatus and GetUpdateUri
        /// for collector settings. agentInstanceInfo is set only by ScheduleUpdate and later read
        /// by DeleteSchedule and the download handler.
        /// </summary>
        ConfigurationManager configManager;
        EventLog eventLog;
        IAgentInstanceInfo agentInstanceInfo;
        IUpdateInfo updateInfo;

        #endregion

        #region interface members

        /// <summary>
        /// Initializes class with the source path provided
        /// </summary>
        /// <param name="configPath"></param>
        public void InitializeService(string configPath)
        {
            // InitializeService must run before any other member. It creates the config manager,
            // event log, msi path and updateInfo that the rest of the class reads.
            configManager = new ConfigurationManager(configPath);
            this.sourcePath = configPath;
            this.eventLog = new EventLog("CalteRio.DotNetAgent.Log");
            this.eventLog.Source = "UpdateService";
            LogEvent("Update service initialized in path " + this.sourcePath, EventLogEntryType.Information);

            // For example, a 64-bit process (IntPtr.Size 8) gets DotNetAgentUpdaterx64.msi and a
            // 32-bit process gets DotNetAgentUpdaterx86.msi, so each bitness keeps its own file.
            this.updaterMsiPath =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    string.Format("DotNetAgentUpdater{0}.msi", IntPtr.Size == 8 ? "x64" : "x86")
                );

            this.updaterInfoFile = AgentUtility.GetUpdateInfoPath();
            this.updateInfo = new UpdateInfo(this.updaterInfoFile);

            // There are three start-up cases. A stored version of "2.1" deletes any leftover msi.
            // Another version with no valid msi is set back to "2.1". Another version with an msi
            // present is kept, so the pending update survives the restart.
            if (updateInfo.UpdateVersion == "2.1")
            {
                Cleanup();
            }
            else if (!IsUpdateScheduled())
            {
                updateInfo.SetVersion("2.1");
            }

            // With an msi present, the cached schedule fields are loaded so that CanChangeSchedule
            // and CanDeleteSchedule compare against the current settings. A later ScheduleUpdate
            // with the same settings then stops at its change check.
            if (IsUpdateScheduled())
            {
                UpdateConfig(configManager);
            }
        }

        /// <summary>
        /// Can schedule update based on configs
        /// </summary>
        /// <param name="data"></param>
        /// <param name="currentConfig"></param>
        /// <returns></returns>
        public bool CanScheduleUpdate(Hashtable data, IUpdaterConfig currentConfig)
        {
            // Null inputs, or data without an agent_update_available key, mean there is nothing to
            // schedule.
            if (data == null || currentConfig == null)
                return false;

            if (!data.ContainsKey("agent_update_available"))
            {
                LogEvent("cannot schedule update. No info available", EventLogEntryType.Warning);
                return false;
            }

            string server_version = Convert.ToString(data["agent_update_available"]);
            LogEvent(string.Format("Update version: {0}; Current version : {1}", server_version, (updateInfo != null ? updateInfo.UpdateVersion : "updateinfo is NULL")), EventLogEntryType.Information);

            bool auto_update = currentConfig.EnableAutoUpdate;

            // Returns true only when the server version differs from the stored one and either
            // auto update is on or the data has a "scheduledtime" key. For example, server "2.2",
            // stored "2.1", auto update off and no scheduledtime gives false.
            return server_version != updateInfo.UpdateVersion && (auto_update || (!auto_update && data.ContainsKey("scheduledtime")));
        }

        public void ScheduleUpdate(IAgentInstanceInfo agentInfo)
        {
            // Uses the config manager built in InitializeService.
            ScheduleUpdate(agentInfo, this.configManager);
        }

        /// <summary>
        /// Schedule updation by Windows task scheduler/ downloaded apm web service
        /// </summary>
        /// <param name="agentInfo"></param>
        /// <param name="configManager"></param>
        public void ScheduleUpdate(IAgentInstanceInfo agentInfo, BasicTypes.Config.IConfigurationManager configManager)
        {
            if (agentInfo == null || configManager == null || updateInfo == null)
            {
                LogEvent("Improper arguments in scheduling update", EventLogEntryType.Warning);
                return;
            }

            // Scheduling goes ahead only after SetUpdateVersion has stored a version other than
            // "2.1".
            if (updateInfo.UpdateVersion == "2.1")
            {
                LogEvent("Update version is the same as installed version", EventLogEntryType.Warning);
                return;
            }

            try
            {
                //update config first
                bool changed = UpdateConfig(configManager);

                // Scheduling runs only when the updater settings differ from the cached ones.
                // UpdateConfig has already copied the new values into the fields that the checks
                // below and LaunchUpdater read.
                if (!changed)
                {
                    LogEvent("Config not updated", EventLogEntryType.Warning);
                    return;
                }

                if (!this.isAutoUpdate)
                {
                    LogEvent("Auto update disabled. Manual update starting", EventLogEntryType.Warning);
                    // In manual mode the one-time scheduledTime must still be in the future.
                    // Otherwise -1 is reported as ERROR_INVALID_SCHEDULE, and UpdateErrorStatus
                    // clears the cached schedule.
                    if (scheduledTime < DateTime.Now) // Skip update
                    {
                        string uri = GetUpdateUri(agentInfo);
                        int errorCode = ERROR_INVALID_SCHEUDLE;

                        UpdateErrorStatus(uri, errorCode, string.Empty);
                        return;
                    }
                }

                // A clone is kept because DeleteSchedule and the download-completed handler build
                // their URI from agentInstanceInfo after this call returns.
                this.agentInstanceInfo = agentInfo.Clone() as IAgentInstanceInfo;
                // If the msi is already downloaded, only the task is created. Otherwise the
                // download starts, and view_UpdateCompleted creates the task when it finishes.
                if (IsUpdateScheduled())
                {
                    LogEvent("Agent download exists. Rescheduling existing tasks.", EventLogEntryType.Information);

                    LaunchUpdater(this.updaterMsiPath);
                }
                else
                {
                    LogEvent("Checking for updates", EventLogEntryType.Information);
                    StartUpdater(agentInstanceInfo);
                }
            }
            catch ( Exception exc)
            {
                LogEvent(String.Format("Exception in scheduling update : {0}", exc), EventLogEntryType.Error);
            }
        }

        public void SetUpdateVersion(string updateVersion)
        {
            if (updateInfo != null)
            {
                // The version is saved at once so it persists in the update info file.
                updateInfo.SetVersion(updateVersion);
                updateInfo.Save();
            }
        }

        /// <summary>
        /// Updates collector update status to server
        /// </summary>
        /// <param name="agentInfo"></param>
        /// <param name="updateInfo"></param>
        public void UpdateStatus(IAgentInstanceInfo agentInfo, IUpdateInfo updateInfo)
        {
            if (updateInfo == null || agentInfo == null || this.updateInfo == null)
                return;

            try
            {
                // Reports this service's stored status only when it differs from the caller's
                // copy. It then copies the version, status, schedule text and exception info into
                // the caller's object, so the next call with that object sends nothing until the
                // status changes again.
                if (this.updateInfo.UpdateStatus != updateInfo.UpdateStatus)
                {
                    string uri = GetUpdateUri(agentInfo);
                    UpdateStatus(uri, this.updateInfo.UpdateStatus, this.updateInfo.ExceptionInfo);

                    updateInfo.SetVersion(this.updateInfo.UpdateVersion);
                    updateInfo.SetStatus(this.updateInfo.UpdateStatus);
                    updateInfo.SetSchedule(this.updateInfo.ScheduledTime.ToString());
                    updateInfo.SetExceptionInfo(this.updateInfo.ExceptionInfo);
                    LogEvent("Status updated for " + agentInfo.InstanceId, EventLogEntryType.Information);
                }
                else
                {
                    LogEvent(" UpdateService : Not updating status for  " + agentInfo.InstanceId, EventLogEntryType.Information);
                }
            }
            catch (Exception exc)
            {
                LogEvent(String.Format("Exception while updating status : {0}", exc), EventLogEntryType.Error);
            }
        }

        public bool CanChangeSchedule(IUpdaterConfig currentConfig)
        {
            if (currentConfig == null)
                return false;

            // Only an existing download can have a schedule to change. Any difference in the
            // auto-update flag, weekday or time from the cached values calls for a reschedule.
            if (!IsUpdateScheduled())
            {
                return false;
            }

            LogEvent(string.Format("Current Config : {0} /// this: {1} {2} {3}", currentConfig.PrintConfig(), this.isAutoUpdate, this.scheduledDayOfWeek, scheduledTime), EventLogEntryType.Information);
            return (
                currentConfig.EnableAutoUpdate != this.isAutoUpdate ||
                currentConfig.ScheduledDayOfWeek != this.scheduledDayOfWeek ||
                currentConfig.ScheduledTime != scheduledTime);
        }

        public bool CanDeleteSchedule(IUpdaterConfig currentConfig)
        {
            if (currentConfig == null)
                return false;

            if (!IsUpdateScheduled())
            {
                return false;
            }

            LogEvent(string.Format(" {0} {1} ", isAutoUpdate, currentConfig.EnableAutoUpdate), EventLogEntryType.Information);
            // Deletion is wanted only when the auto-update flag flips. Weekday or time differences
            // are left to CanChangeSchedule.
            return (this.isAutoUpdate != currentConfig.EnableAutoUpdate);
        }

        public void DeleteSchedule()
        {
            // agentInstanceInfo is set only in ScheduleUpdate, so nothing is deleted or reported
            // before a scheduling attempt.
            if (agentInstanceInfo == null || updateInfo == null)
                return;

            try
            {
                string uri = GetUpdateUri(this.agentInstanceInfo);
                int error = ERROR_SCHEDULE_CANCELLED;
                string message = string.Empty;

                // The task is deleted only while the msi exists, but the cancelled status (10) is
                // sent either way.
                if (IsUpdateScheduled())
                {
                    //Delete the scheduled tasks
                    string cmdExe = "schtasks.exe";
                    // The task name matches the one LaunchUpdater passes to autoUpdaterTask.bat
                    // for the same bitness. /F deletes the task without prompting.
                    string updaterInfoCfg = string.Format("/Delete /TN {0}{1} /F",
                        "CalteRioDotNetAgentUpdater",
                        (IntPtr.Size == 8 ? "x64" : "x86"));

                    int exitCode = AgentUpdaterView.LaunchExe(cmdExe, updaterInfoCfg, Environment.GetFolderPath(Environment.SpecialFolder.System), true, true);
                    AgentLogger.Instance.Log.InfoFormat("Deleting updater task completed with '{0}' exit code",
                        exitCode);

                    // Exit codes 0 and 1 are both accepted. Any other code turns the report into
                    // code 12, which the server receives as ERROR_OCCURRED with this message.
                    if (exitCode != 0 && exitCode != 1)
                    {
                        error = ERROR_SCHEDULE_FAILED;
                        message = string.Format("Deleting Scheduler task exited with the following error code : {0}",
                            exitCode);
                    }
                }

                UpdateStatus(uri, error, message);
            }
            catch (Exception exc)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("[EXCEPTION] in deleting scheduled tasks: {0}", exc.Message);
            }
        }

        public void Reset()
        {
            // The order matters. DeleteSchedule needs the msi to still exist to remove the task.
            // ResetSchedule clears the cached settings but keeps the version while the msi is
            // present, so "2.1" is set explicitly before Cleanup deletes the msi and saves.
            DeleteSchedule();
            ResetSchedule();
            SetUpdateVersion("2.1");
            LogEvent(string.Format("Current config after reset: {0} {1} {2} {3}",
                isAutoUpdate, scheduledTime, scheduledDayOfWeek, ((updateInfo != null) ? updateInfo.UpdateVersion : "null")),
                EventLogEntryType.Information);
            Cleanup();
        }

        public bool IsUpdateScheduled()
        {
            // A schedule counts as present whenever a non-empty updater msi exists. The task
            // scheduler itself is not queried.
            return IsValidAgentDownload();
        }
        #endregion

        private void Cleanup()
        {
            try
            {
                // updateInfo is saved even when no msi was found. Any I/O failure is only logged.
                if (File.Exists(this.updaterMsiPath))
                {
                    File.Delete(this.updaterMsiPath);
                    LogEvent("Cleanup of old updater completed", EventLogEntryType.Information);
                }

                updateInfo.Save();
            }
            catch (Exception exc)
            {
                LogEvent(String.Format("Clearing old backups failed : {0}", exc), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Updates the config if any changes occured
        /// </summary>
        /// <returns></returns>
        private bool UpdateConfig(IConfigurationManager configManager)
        {
            // changed starts as true, so if reading the config throws, the caller carries on as if
            // the settings changed while the cached fields stay untouched.
            bool changed = true;
            try
            {
                // Refreshes first so the values below reflect the config as currently stored.
                configManager.RefreshConfiguration();
                bool auto_update = configManager.GetCurrentConfig<IUpdaterConfig>().EnableAutoUpdate;
                DateTime sched_time = configManager.GetCurrentConfig<IUpdaterConfig>().ScheduledTime;
                DayOfWeek sched_day = configManager.GetCurrentConfig<IUpdaterConfig>().ScheduledDayOfWeek;

                // For example, with cached auto update false and the config now true, changed is
                // true and all three fields are overwritten together.
                changed = (this.isAutoUpdate != auto_update || this.scheduledTime != sched_time || this.scheduledDayOfWeek != sched_day);
                if (changed)
                {
                    this.isAutoUpdate = auto_update;
                    this.scheduledTime = sched_time;
                    this.scheduledDayOfWeek = sched_day;
                }
            }
            catch (Exception exc)
            {
                LogEvent(string.Format("Exception in updating config : {0}",
                    exc), EventLogEntryType.Error);
            }

            return changed;
        }

        /// <summary>
        /// Downloads the updater view and updates new agent from the collector
        /// </summary>
        /// <param name="agentInfo"></param>
        private void StartUpdater(IAgentInstanceInfo agentInfo)
        {
            try
            {
                // An empty URI, which happens only when agentInfo is null, ends the attempt.
                // GetUpdateUri has already logged why.
                string update_server_uri = GetUpdateUri(agentInfo);
                if (string.IsNullOrEmpty(update_server_uri))
                    return;

                // This is the JSON body of the download request. It announces the process type
                // with status AGENT_REQUEST.
                var payload = new Hashtable();
                payload["type"] = AgentUtility.ProcessType;
                payload["status-code"] = "AGENT_REQUEST";

                string postData = JSONFormatter.Instance.ToJSON(payload);

                var config = new Dictionary<string, string>();
                // These are the settings for AgentUpdaterView. The download is written to
                // updaterMsiPath, and the URI, POST method and JSON body describe the request.
                config["autocopy"] = true.ToString();
                config["filename"] = this.updaterMsiPath;
                config["params"] = UpdateService.UPDATE_INSTALLER_ARGS;
                config["uri"] = update_server_uri;
                config["method"] = UpdateService.METHOD;
                config["servicename"] = AgentUtility.AgentServiceName;
                config["uridata"] = postData;
                config["version"] = "2.1.2";
                config["debug.enabled"] = AgentUtility.IsDebugEnvironment.ToString();

                AgentUpdaterView view = new AgentUpdaterView(config);
                // The handler is attached before DownloadNew so the completion is not missed. It
                // continues with status reporting and task creation.
                view.UpdateCompleted += new EventHandler(view_UpdateCompleted);

                view.DownloadNew();
            }
            catch (Exception exc)
            {
                LogEvent(String.Format("Update failed : {0}", exc.Message), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Handles update completed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="view"></param>
        void view_UpdateCompleted(object sender, EventArgs view)
        {
            AgentUpdaterView updateView = sender as AgentUpdaterView;
            // Only a view that has its config can be handled here. Any other sender is ignored.
            if (updateView == null || updateView.Config == null)
                return;

            try
            {
                string uri = GetUpdateUri(agentInstanceInfo);
                int error = updateView.GetLastError();
                string exceptionInfo = updateView.GetExceptionMessage();

                LogEvent(String.Format("Updater last known error : ({0})\t {1}", error, exceptionInfo), EventLogEntryType.Information);

                // There are three outcomes. A downloader error is reported as it is and the
                // schedule cleared. A missing or empty msi becomes error 2, which maps to
                // ERROR_OCCURRED. Otherwise DOWNLOAD_SUCCESS (0) is sent and the task is created
                // from the downloaded file.
                if (error != 0)
                {
                    UpdateErrorStatus(uri, error, exceptionInfo);
                    return;
                }
                else if (!IsValidAgentDownload())
                {
                    error = 2;
                    exceptionInfo = string.Format("Invalid msi file : {0}",
                        updateView.Config.FileName);
                    UpdateErrorStatus(uri, error, exceptionInfo);
                    return;
                }

                UpdateStatus(uri, error, exceptionInfo);
                LaunchUpdater(updateView.Config.FileName);
            }
            catch (Exception exc)
            {
                LogEvent(String.Format("Exception in downloading and scheduling update : {0}", exc), EventLogEntryType.Error);
            }
        }

        private void UpdateErrorStatus(string uri, int lastKnownError, string exceptionInfo)
        {
            // Clearing comes first, so when no msi exists ResetSchedule also sets the version back
            // to "2.1" before the failure is reported and saved.
            ResetSchedule();
            UpdateStatus(uri, lastKnownError, exceptionInfo);
        }

        /// <summary>
        /// Updates status to server
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="lastKnownError"></param>
        /// <param name="exceptionInfo"></param>
        private void UpdateStatus(string uri, int lastKnownError, string exceptionInfo)
        {
            try
            {
                Hashtable data = new Hashtable();
                string status = string.Empty;
                string updateStatusMessage = string.Empty;

                data["type"] = AgentUtility.ProcessType;
                // For example, 11 sends UPDATE_SCHEDULED with the schedule text as its message. An
                // unknown code with empty exceptionInfo sends ERROR_OCCURRED with "Unknown error".
                switch (lastKnownError)
                {
                    case 0:
                        status = "DOWNLOAD_SUCCESS";
                        break;
                    case UpdateService.ERROR_INVALID_SCHEUDLE:
                        status = "ERROR_INVALID_SCHEDULE";
                        break;
                    case UpdateService.ERROR_SCHEDULE_CANCELLED:
                        status = "SCHEDULE_CANCELLED";
                        break;
                    case UpdateService.ERROR_UPDATE_SCHEDULED:
                        status = "UPDATE_SCHEDULED";
                        updateStatusMessage = exceptionInfo;
                        break;
                    default:
                        status = "ERROR_OCCURRED";
                        updateStatusMessage = string.IsNullOrEmpty(exceptionInfo) ? "Unknown error" : exceptionInfo;
                        break;
                }

                LogEvent("Update status is : " + status, EventLogEntryType.Information);
                data["status-code"] = status;
                data["status-message"] = updateStatusMessage;

                IWebProxy proxy = null;
                IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
                ICollectorInfo collectorInfo = agentConfig.CollectorInfo;
                // Proxy and HTTPS settings come from the collector config. A proxy is built only
                // when IsBehindProxy is set.
                if (collectorInfo.IsBehindProxy)
                {
                    proxy = HttpSendData.GetWebProxy(collectorInfo.ProxyServerHost, collectorInfo.ProxyServerPort,
                        collectorInfo.ProxyAuthUser, collectorInfo.ProxyAuthPassword);
                }

                bool isHttps = collectorInfo.IsHTTPS;
                string postData = JSONFormatter.Instance.ToJSON(data);
                // The status is sent first and stored only after that. If sending throws, the
                // catch skips SetStatus, SetExceptionInfo and Save.
                HttpSendData.SendData(uri, postData, isHttps, proxy);
                updateInfo.SetStatus(lastKnownError);
                updateInfo.SetExceptionInfo(updateStatusMessage);
                updateInfo.Save();
            }
            catch (Exception exc)
            {
                LogEvent(String.Format("Exception while updating collector status : {0}",
                    exc), EventLogEntryType.Error);
            }
        }

        private void LaunchUpdater(string updateViewConfigFile)
        {
            // Both checks return silently, so without a downloaded file no task is created and no
            // status is sent.
            if (string.IsNullOrEmpty(updateViewConfigFile))
                return;

            if (!File.Exists(updateViewConfigFile)) // attempting downloading collector is not useful
                return;

            DateTime schedule_date = DateTime.Now;
            DateTime sched_time = Convert.ToDateTime(this.scheduledTime);

            int days_to_add;
            if (isAutoUpdate)  // auto update enabled; will schedule based on weekday
            {
                // Adding 7 keeps the difference non-negative before the modulo, which gives 0 to 6
                // days ahead. For example, scheduled Monday (1) on a Friday (5) gives (8 - 5) % 7
                // = 3.
                int scheduled_day_of_week = (int)scheduledDayOfWeek + 7;
                int current_day_of_week = (int)DateTime.Now.DayOfWeek;
                days_to_add = (scheduled_day_of_week - current_day_of_week) % 7;
                //same day - to avoid term wait with current date
                if (days_to_add == 0 && sched_time < DateTime.Now)
                {
                    days_to_add = 7;
                }
                schedule_date = DateTime.Now.AddDays(days_to_add);
            }
            else // just one time update
            {
                // Manual mode uses the stored one-time date as it is. ScheduleUpdate has already
                // rejected past times.
                schedule_date = sched_time;
            }

            //launch the main updater exe to schedule a exe download
            string schdInfoConfig = string.Format("{0} {1} \"{2}\" \"{3}\" {4}",
                scheduledTime.ToString(TIME_FORMAT), schedule_date.ToString(DATE_FORMAT), updateViewConfigFile, UPDATE_INSTALLER_ARGS,
                String.Format("{0}{1}", "CalteRioDotNetAgentUpdater", (IntPtr.Size == 8 ? "x64" : "x86")));

            // The batch file is run from the agent's base directory.
            int exitCode = AgentUpdaterView.LaunchExe("autoUpdaterTask.bat", schdInfoConfig,
                AppDomain.CurrentDomain.BaseDirectory, true, true);

            string message = string.Empty;
            int error = ERROR_UPDATE_SCHEDULED;
            // A non-zero exit reports code 12 and clears the cached schedule. Success reports code
            // 11 with the yyyy/MM/dd HH:mm text, and the private UpdateStatus saves that text
            // through updateInfo.
            if (exitCode != 0)
            {
                error = ERROR_SCHEDULE_FAILED;
                message = string.Format("Adding Scheduler task failed with the following error code : {0}.",
                                    exitCode);
                LogEvent(message, EventLogEntryType.Error);
                ResetSchedule();
            }
            else
            {
                LogEvent(string.Format("Update Scheduled on {0} at {1} hrs successfully", schedule_date, scheduledTime), EventLogEntryType.Information);
                message = string.Format("{0} {1}",
                    schedule_date.ToString(SCHEDULE_DATE_FORMAT), scheduledTime.ToString(TIME_FORMAT));
                this.updateInfo.SetSchedule(message);
            }

            // The status is reported with agentInstanceInfo, which ScheduleUpdate set before
            // launching.
            string uri = GetUpdateUri(agentInstanceInfo);
            UpdateStatus(uri, error, message);
        }

        /// <summary>
        /// Creates update URL
        /// </summary>
        /// <param name="agentInfo"></param>
        private string GetUpdateUri(IAgentInstanceInfo agentInfo)
        {
            string updateUrl = string.Empty;

            if (agentInfo == null)
            {
                LogEvent("AgentInfo is null", EventLogEntryType.Error);
                return updateUrl;
            }

            // A missing agent info file is only logged, and the URI is still built from
            // InstanceId.
            if (!agentInfo.IsAgentInfoAvailable)
            {
                LogEvent("Agent Info file not available", EventLogEntryType.Warning);
            }

            // With a license key, the URI uses https, carries the key and names no port. Otherwise
            // it uses the configured protocol, host and port. The result is empty only when
            // agentInfo is null, because both formats always yield text.
            var config = configManager.GetCurrentConfig<IAgentConfig>();
            //Remote server App Based Applications
            if (config.IsLicenseKeyAvailable)
            {
                updateUrl = String.Format("https://{0}/arh/downloadupdate?license.key={1}&instance_id={2}", config.CollectorInfo.ApmHost,
                    config.CollectorInfo.LicenseKey, agentInfo.InstanceId, AgentUtility.ProcessType);
            }
            else
            {
                updateUrl = String.Format("{3}://{0}:{1}/arh/downloadupdate?instance_id={2}", 
                    config.CollectorInfo.ApmHost, config.CollectorInfo.ApmPort, agentInfo.InstanceId, 
                    config.CollectorInfo.Protocol, AgentUtility.ProcessType);
            }

            // The license key is replaced by **** only in the logged URL. The returned URL keeps
            // the key.
            string loggedUrl = config.IsLicenseKeyAvailable
                ? String.Format("https://{0}/arh/downloadupdate?license.key={1}&instance_id={2}", config.CollectorInfo.ApmHost, "****", agentInfo.InstanceId)
                : updateUrl;
            LogEvent("Updated instance info: URL is " + loggedUrl, EventLogEntryType.Information);
            if (string.IsNullOrEmpty(updateUrl))
            {
                LogEvent("updateUrl is empty", EventLogEntryType.Warning);
            }

            return updateUrl;
        }

        private void ResetSchedule()
        {
            // Returns the cached settings to their starting state, so the next UpdateConfig sees
            // any configured values as a change.
            this.isAutoUpdate = false;
            this.scheduledDayOfWeek = DayOfWeek.Sunday;
            this.scheduledTime = DateTime.MinValue;
            // The version is reset only when no msi remains. While a download is present, the
            // pending version is kept.
            if (!IsUpdateScheduled())
            {
                SetUpdateVersion("2.1");
            }
        }

        private bool IsValidAgentDownload()
        {
            try
            {
                var fileInfo = new FileInfo(this.updaterMsiPath);

                // Exists and Length > 0 reject a missing or zero-byte download. A path error is
                // logged and treated as no download.
                return (fileInfo != null && fileInfo.Exists && fileInfo.Length > 0);
            }
            catch (Exception exc)
            {
                LogEvent(String.Format("exception reading msi file info : {0}", exc),
                    EventLogEntryType.Error);
            }

            return false;
        }

        private void LogEvent(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            // Information and success audits go to the debug log. Errors and failure audits also
            // go to the Windows event log created in InitializeService. Warnings and any other
            // type go to the warn log.
            switch (type)
            {
                case EventLogEntryType.Information:
                case EventLogEntryType.SuccessAudit:
                    {
                        AgentLogger.Instance.Log.DebugFormat(" [UpdateService] {0}", message);
                        break;
                    }
                case EventLogEntryType.FailureAudit:
                case EventLogEntryType.Error:
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat(" [UpdateService] {0}", message);
                        this.eventLog.WriteEntry(message, type);
                        break;
                    }
                default:
                    {
                        AgentLogger.Instance.Log.WarnFormat(" [UpdateService] {0}", message);
                        break;
                    }
            }
        }
    }
}
