/*
 * Drives the IIS agent's MSI update inside the updater service framework. Initialization fixes the
 * MSI path under the common application data folder and loads the local status file, and update
 * data supplies the download path and checksum. GetUpdateDictionary turns the current agent config
 * into arguments for an MsiAutoUpdateView. When the view reports a finished download, the package
 * must pass file, checksum and Authenticode checks before it is uninstalled and reinstalled. Each
 * stage's result code is mapped to a status code and message, sent to the exporter or to each
 * instance, and saved locally. The MSI file's presence marks an update as scheduled, and Reset
 * deletes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.Communication;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using DotNetAgent.Config;
using DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor;
using AutoUpdate;
using System.Linq;

namespace DotNetAgent.Updater.Services
{
    public class IISUpdaterService : UpdateService, IUpdaterService
    {
        public string configDir = string.Empty;
        public const string WEB_MON_WINAGENT_PRODUCTCODE = @"{0C16B7BE-0473-4345-B182-E61A209699D4}";
        /// <summary>
        /// The {0} slot receives the collector license key in GetUpdateDictionary; the rest of the
        /// string goes to the installer as written.
        /// </summary>
        public const string WEB_MON_INSTALLER_ARGS = @"/Log iisInstall.log /quiet INSTALLATIONTYPE=CALTERIO EDITA1={0}";
        /// <summary>
        /// Result code reported after a successful install. UpdateStatus maps it to the
        /// download-success status code but, unlike code 0, carries the supplied message along.
        /// </summary>
        public const int ERROR_IIS_MON_INSTALLED = 20;
        public const string UPDATER_INFO_FILE = "iisagent.info";

        private string updateUri = string.Empty;
        private const string EVSAVOWINDOWSAGENT_MSI = "EvsavoWindowsAgent.msi";

        /// <summary>
        /// Both initializers set the same state. This one builds its own ConfigurationManager from
        /// the directory. The overload below adopts the supplied manager and does nothing when it
        /// is null, leaving every field unset.
        /// </summary>
        public override void InitializeService(string configDir)
        {
            this.configDir = configDir;
            this.updaterAgentFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), EVSAVOWINDOWSAGENT_MSI);
            configManager = new ConfigurationManager(configDir);
            updaterInfoFile = Path.Combine(AgentUtility.GetDotNetAgentPath(), UPDATER_INFO_FILE);
            updateInfo = new UpdateInfo(updaterInfoFile);
            this.serviceDisplayName = "UpdateService-IIS";
            LogEvent("IISUpdate service initialized in path " + configDir, LoggerEntryType.Information);
        }

        public override void InitializeService(IConfigurationManager configManager)
        {
            if (configManager == null) return;
            this.configDir = configManager.ConfigDirPath;
            this.updaterAgentFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), EVSAVOWINDOWSAGENT_MSI);
            this.configManager = configManager;
            updaterInfoFile = Path.Combine(AgentUtility.GetDotNetAgentPath(), UPDATER_INFO_FILE);
            updateInfo = new UpdateInfo(updaterInfoFile);
            this.serviceDisplayName = "UpdateService-IIS";
            LogEvent("IISUpdate service initialized in path " + configDir, LoggerEntryType.Information);
        }


        /// <summary>
        /// Needs both arguments and an iis.download.path entry. The whole table is logged as JSON
        /// first. The value is read with as, so a non-string value counts the same as an empty one
        /// and the method returns false.
        /// </summary>
        public override bool CanScheduleUpdate(Hashtable data, IUpdaterConfig currentConfig)
        {
            if (data == null || currentConfig == null) return false;

            LogEvent("checking data dictionary", LoggerEntryType.Information);
            LogEvent(JSONFormatter.Instance.ToJSON(data), LoggerEntryType.Information);

            if (!data.ContainsKey("iis.download.path"))
            {
                LogEvent("IIS_DOWNLOAD_PATH not set.", LoggerEntryType.Warning);
                return false;
            }

            string downloadPath = data["iis.download.path"] as string;
            LogEvent("Update available from : " + downloadPath, LoggerEntryType.Information);

            return !string.IsNullOrEmpty(downloadPath);
        }

        public override void ScheduleUpdate(IConfigurationManager configManager)
        {
            LogEvent("Staring updater", LoggerEntryType.Information);
            StartUpdater();
        }

        /// <summary>
        /// Both schedule checks return false, while DeleteSchedule still removes the downloaded MSI
        /// through Reset.
        /// </summary>
        public override bool CanChangeSchedule(IUpdaterConfig currentConfig)
        {
            return false;
        }

        public override bool CanDeleteSchedule(IUpdaterConfig currentConfig)
        {
            return false;
        }

        public override void DeleteSchedule()
        {
            Reset();
        }


        /// <summary>
        /// Always returns an empty string, and SetUpdateVersion stores nothing.
        /// </summary>
        public override string GetUpdateVersion(Hashtable data)
        {
            return String.Empty;
        }

        public override void SetUpdateVersion(string version)
        {
        }


        /// <summary>
        /// Updates local update status file based on current downloadStatus from updater component
        /// </summary>
        public override void UpdateStatus(IUpdateInfo updateInfo)
        {
            if (updateInfo == null) return;
            try
            {
                // The field updateInfo, loaded from iisagent.info, is compared with the parameter
                // of the same name. Only when their statuses differ is the field's status reported
                // upstream and then copied, with its exception text, into the parameter, which is
                // saved. Equal statuses send and save nothing.
                if (this.updateInfo.UpdateStatus != updateInfo.UpdateStatus)
                {
                    UpdateStatus(this.updateInfo.UpdateStatus, this.updateInfo.ExceptionInfo);
                    LogEvent(string.Format("Status : {0} <- {1}",updateInfo.UpdateStatus, this.updateInfo.UpdateStatus), LoggerEntryType.Information);
                    updateInfo.SetStatus(this.updateInfo.UpdateStatus);
                    updateInfo.SetExceptionInfo(this.updateInfo.ExceptionInfo);
                    updateInfo.Save();
                }
                else
                {
                    LogEvent("Not updating status for agent.", LoggerEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                LogEvent(string.Format("Exception while updating status : {0}",ex), LoggerEntryType.Error);
            }
        }

        protected override void UpdateErrorStatus(int lastKnownError, string exceptionInfo) {
            UpdateStatus(lastKnownError, exceptionInfo);
        }

        protected override void UpdateStatus(int lastKnownError, string exceptionInfo)
        {
            LogEvent("Updating status for IIS agent.", LoggerEntryType.Information);
            try
            {
                Hashtable update_status = new Hashtable();
                string statusCode = string.Empty;
                string statusMessage = string.Empty;
                update_status["type"] = AgentUtility.ProcessType;
                // Maps the result code to a status pair. For example, 0 gives
                // IIS_AGENT_DOWNLOAD_SUCCESS with an empty message, 20 gives the same code with
                // the supplied text, and 2 with no text gives IIS_AGENT_UPDATE_FAILED with
                // "Unknown error".
                switch(lastKnownError) {
                    case 0:
                        statusCode = "IIS_AGENT_DOWNLOAD_SUCCESS";
                        break;
                    case ERROR_IIS_MON_INSTALLED:
                        statusCode = "IIS_AGENT_DOWNLOAD_SUCCESS";
                        statusMessage = exceptionInfo;
                        break;
                    default:
                        statusCode = "IIS_AGENT_UPDATE_FAILED";
                        statusMessage = string.IsNullOrEmpty(exceptionInfo) ?
                                "Unknown error" : exceptionInfo;
                        break;
                }
                update_status["status-code"] = statusCode;
                update_status["status-message"] = statusMessage;
                // In exporter mode the status goes out as one connect payload; otherwise it is
                // sent once per instance ID, each with its own update URL. The catch below covers
                // the whole sequence, so a send that throws also skips the local SaveStatus.
                if (configManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService)
                {
                    LogEvent("Connecting exporter to update the status of IIS Agent.", LoggerEntryType.Information);
                    string payload = GetConnectInfoPayload(update_status, configManager.GetCurrentConfig<IAgentConfig>().CollectorInfo);
                    LogEvent("Update status Payload for IIS Agent : " + payload, LoggerEntryType.Information);
                    DotNetAgent.AllTraces.TraceProcessorConnector.Connect(configManager.GetCurrentConfig<IAgentConfig>(), payload, null);
                }
                else
                {
                    List<string> instanceIdList = GetInstanceIdList();
                    foreach (string instanceId in instanceIdList)
                    {
                        AgentUrlBuilder uriBuilder = GetUpdateUri(instanceId);
                        SendStatus(instanceId, uriBuilder, update_status);
                    }
                }
                SaveStatus(lastKnownError, statusMessage);
            }
            catch (Exception ex)
            {
                LogEvent(string.Format("Exception while updating collector status : {0}",ex), LoggerEntryType.Error);
            }
        }

        /// <summary>
        /// An update counts as scheduled exactly when the downloaded MSI file exists, so deleting
        /// it in Reset also clears that state.
        /// </summary>
        public override bool IsUpdateScheduled()
        {
            return File.Exists(updaterAgentFile);
        }

        public override void Reset()
        {
            if (File.Exists(updaterAgentFile))
                File.Delete(updaterAgentFile);
        }

        #region Overrride UpdateService methods

        protected override void StartUpdater()
        {
            base.StartUpdater();
        }

        protected override void InvokeUpdate(Dictionary<string, string> updateDictionary)
        {
            LogEvent("Invoking Autoupdater", LoggerEntryType.Information);
            // The view builds its configuration from the dictionary. The handlers are attached
            // before DownloadNew starts the download, so its completion and log messages reach
            // this service.
            var view = new MsiAutoUpdateView(updateDictionary);
            view.LogEvent += view_LogEvent;
            view.DownloadCompleted += view_DownloadCompleted;
            view.UpdateCompleted += view_UpdateCompleted;
            view.DownloadNew();
        }

        void view_LogEvent(object sender, LogEventArgs e)
        {
            // Any event type other than the error and warning types is logged as information.
            LoggerEntryType entryType = LoggerEntryType.Information;
            switch (e.EventType)
            {
                case EventLogType.EROOR:
                    entryType = LoggerEntryType.Error;
                    break;
                case EventLogType.WARNING:
                    entryType = LoggerEntryType.Warning;
                    break;
            }
            LogEvent(e.EventMessage, entryType);
        }

        protected override void view_DownloadCompleted(object sender, EventArgs e)
        {
            var view = sender as MsiAutoUpdateView;

            // Checks run in order and the first failure wins: the view's own error, then the file
            // check, the checksum and the Authenticode signature. Each of the three later checks
            // reports its failure with code 2. Only when all pass is the success status sent and
            // the uninstall-and-install started, whose outcome arrives in view_UpdateCompleted. A
            // sender that is not an MsiAutoUpdateView does nothing.
            if (view != null)
            {
                int lastError = view.GetLastError();
                string exceptionMessage = view.GetExceptionMessage();

                if (lastError != 0)
                {
                    UpdateErrorStatus(lastError, exceptionMessage);
                    LogEvent(string.Format("Download failed! {0}", exceptionMessage), LoggerEntryType.Warning);

                }
                else if (!IsValidAgentDownload())
                {
                    lastError = 2;
                    exceptionMessage = string.Format("Invalid msi file : {0}", view.Config.FileName);
                    UpdateErrorStatus(lastError, exceptionMessage);
                    LogEvent(string.Format("Download failed! {0}", exceptionMessage), LoggerEntryType.Warning);
                }else if(!ChecksumValidateSuccess())
                {
                    lastError = 2;
                    exceptionMessage = "Agent checksum verification failed.";
                    UpdateErrorStatus(lastError, exceptionMessage);
                }else if(!VerifyAuthenticodeSignature())
                {
                    lastError = 2;
                    exceptionMessage = "Agent Authenticode signature verification failed. The MSI is not signed by the expected publisher.";
                    UpdateErrorStatus(lastError, exceptionMessage);
                }else{
                    UpdateStatus(lastError, exceptionMessage);

                    if (lastError == 0)
                        view.UninstallAndInstall();
                }
            }
        }

        protected void view_UpdateCompleted(object sender, EventArgs e)
        {
			var view = sender as MsiAutoUpdateView;
            if (view != null)
            {
                int lastError = view.GetLastError();
                string exceptionMessage = view.GetExceptionMessage();

                // A failure from the view or an invalid file returns early, so Reset is skipped
                // and the MSI stays on disk. A passing run reports code 20, which maps to the
                // download-success status with the view's message, before the file is deleted. A
                // sender that is not an MsiAutoUpdateView goes straight to Reset.
                if (lastError != 0)
                {
                    UpdateErrorStatus(lastError, exceptionMessage);
                    return;
                }

                if (!IsValidAgentDownload())
                {
                    lastError = 2;
                    exceptionMessage = string.Format("Invalid msi file : {0}", view.Config.FileName);
                    UpdateErrorStatus(lastError, exceptionMessage);
                    return;
                }

                UpdateStatus(ERROR_IIS_MON_INSTALLED, exceptionMessage);
            }

            Reset();
        }

        /// <summary>
        /// Reloads the configuration and always reports success.
        /// </summary>
        protected override bool UpdateConfig(IConfigurationManager configManager)
        {
            configManager.RefreshConfiguration();
            return true;
        }

        protected override Dictionary<string, string> GetUpdateDictionary()
        {
            var agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
            var updateDict = new Dictionary<string, string>();

            // autocopy, filename, pcode and params are filled before the URI check, but the whole
            // dictionary is discarded and null returned when no URI is available.
            updateDict["autocopy"] = true.ToString();
            updateDict["filename"] = updaterAgentFile;
            updateDict["pcode"] = WEB_MON_WINAGENT_PRODUCTCODE;
            updateDict["params"] = string.Format(WEB_MON_INSTALLER_ARGS, agentConfig.CollectorInfo.LicenseKey);

            string uri = GetAgentUpdateUri();
            LogEvent(string.Format("IIS Agent download URL is {0}.", string.IsNullOrEmpty(uri) ? "empty." : uri),
                LoggerEntryType.Information);
            if (string.IsNullOrEmpty(uri))
                return null;

            updateDict["uri"] = uri;
            string ekey = agentConfig.CollectorInfo.LicenseKey;
            // The debug flag is derived from the license key and stored as the bool's string form,
            // True or False.
            updateDict["debug.enabled"] = AgentUtility.IsDebugEnvironment(ekey).ToString();

            return updateDict;
        }

        protected override string GetAgentUpdateUri()
        {
            string url = string.Empty;
            var agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
            if(agentConfig.AgentCommunicationMode == CommunicationMode.ExporterService) {
                url = string.Format("http://{0}:{1}/{2}",
                    agentConfig.CollectorInfo.ExporterHost,
                    agentConfig.CollectorInfo.ExporterFilePort,
                    agentDownloadPath);
            }
            return url;
        }

        #region agentDownload

        private bool IsValidAgentDownload()
        {
            return IsValidAgentFile();
        }

        /// <summary>
        /// Leaves the current download path unchanged when data is null or lacks the key.
        /// Conversion errors are logged, not thrown.
        /// </summary>
        protected override void SetAgentDownloadPath(Hashtable data)
        {
            try
            {
                if (data != null)
                {
                    if (data.ContainsKey("iis.download.path"))
                    {
                        this.agentDownloadPath = Convert.ToString(data["iis.download.path"]);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Same pattern for the expected checksum, read from iis.checksum, which the checksum
        /// validation step after download relies on.
        /// </summary>
        protected override void SetAgentCheckSumValue(Hashtable data)
        {
            try
            {
                if(data != null)
                {
                    if (data.ContainsKey("iis.checksum"))
                    {
                        this.agentCheckSumValue = Convert.ToString(data["iis.checksum"]);
                    }
                }
            }catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        #endregion

        #endregion

    }
}
