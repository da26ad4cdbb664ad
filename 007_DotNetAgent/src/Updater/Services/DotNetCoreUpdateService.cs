/*
 * Handles self-update of the .NET Core agent. InitializeService sets paths, configuration and the
 * recorded update info, and either cleans up or records the built-in version literal.
 * CanScheduleUpdate compares the advertised version with the recorded one and remembers the
 * advertised one. ScheduleUpdate then either installs a package already downloaded or calls
 * StartUpdater. InvokeUpdate downloads through an updater view. LaunchUpdater installs the package
 * through SetNewAgent and saves the outcome as the update status. The newAgentVersion field
 * carries the advertised version from CanScheduleUpdate to LaunchUpdater, so those calls must
 * happen in that order.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Updater.Services
{
    public class DotNetCoreUpdateService : UpdateService
    {
        /// <summary>
        /// Starts as the same literal that InitializeService and ScheduleUpdate compare against.
        /// CanScheduleUpdate replaces it, and LaunchUpdater passes it to SetNewAgent as the version
        /// to install.
        /// </summary>
        private string newAgentVersion = "6.7";
        string sourcePath = string.Empty;
        const string AGENT_ZIP_FILE = "calterio_dotnetcore_agent.zip";
        public DotNetCoreUpdateService():base()
        {
        }

        public override void InitializeService(string configPath)
        {
            serviceDisplayName = "UpdateService-NetCoreAgent";
            configManager = new ConfigurationManager(configPath);
            sourcePath = configPath;
            AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", "Update service initialized in path " + sourcePath, serviceDisplayName);
            // The package is expected under a fixed file name in the agent home path.
            updaterAgentFile = Path.Combine(AgentUtility.GetHomePath(), AGENT_ZIP_FILE);
            updaterInfoFile = AgentUtility.GetUpdateInfoPath();
            updateInfo = new UpdateInfo(updaterInfoFile);            
            // If the recorded version equals the literal, Cleanup removes the leftover package,
            // the extracted folder and the backups. Otherwise, when no valid package file exists,
            // the literal is passed to SetVersion. Configuration is applied afterwards only when a
            // valid package file is present.
            if (updateInfo.UpdateVersion == "6.7")
            {
                Cleanup();
            }
            else if (!IsValidAgentFile())
            {
                updateInfo.SetVersion("6.7");
            } 

            if (IsValidAgentFile())
                UpdateConfig(configManager);
            
        }

        protected override void InvokeUpdate(Dictionary<string, string> updateDictionary)
        {
            DotNetCoreAgentUpdaterView view = new DotNetCoreAgentUpdaterView(updateDictionary);
            // The handler is attached before DownloadNew starts, so a completion raised during
            // that call is still received.
            view.DownloadCompleted += new EventHandler(view_DownloadCompleted);
            view.DownloadNew();
        }

        /// <summary>
        /// Returns true only when the data has an "agent_update_available" entry whose string
        /// differs from the recorded version. The comparison is ordinal, so "6.8" against "6.8.0"
        /// counts as an update. The advertised value is stored in newAgentVersion even when false
        /// is returned.
        /// </summary>
        public override bool CanScheduleUpdate(Hashtable data, IUpdaterConfig currentConfig)
        {
            if (data == null || currentConfig == null)
                return false;

            if (!data.ContainsKey("agent_update_available"))
            {
                AgentLogger.Instance.Log.WarnFormat(" [{1}] {0}", "Cannot schedule update. No info available", serviceDisplayName);
                return false;
            }

            string newVersion = Convert.ToString(data["agent_update_available"]);

            newAgentVersion = newVersion;
            AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", string.Format("Update version: {0}; Current version : {1}", newVersion, updateInfo!=null ?updateInfo.UpdateVersion:"updateinfo is NULL"), serviceDisplayName);

            return(newVersion != updateInfo.UpdateVersion);

        }

        public override void ScheduleUpdate(IAgentInstanceInfo agentInfo, IConfigurationManager configManager)
        {
            if (agentInfo == null || configManager == null || updateInfo == null)
            {
                AgentLogger.Instance.Log.WarnFormat(" [{1}] {0}", "Improper arguments in scheduling update", serviceDisplayName);
                return;
            }

            if (updateInfo.UpdateVersion == "6.7" )
            {
                AgentLogger.Instance.Log.WarnFormat(" [{1}] {0}", "Update version is the same as installed version", serviceDisplayName);
                return;
            }
            try
            {
                UpdateConfig(configManager);

                agentInstanceInfo = agentInfo.Clone() as IAgentInstanceInfo;

                // A valid package already on disk is installed directly instead of being
                // downloaded again.
                if (IsValidAgentDownload())
                {
                    AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", "Agent download exists. Rescheduling existing tasks.", serviceDisplayName);
                    LaunchUpdater(updaterAgentFile);
                    return;
                }

                AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", "Checking for updates", serviceDisplayName);
                StartUpdater(agentInstanceInfo);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat(" [{1}] {0}", string.Format("Exception in scheduling update : {0}", e), serviceDisplayName);
            }

        }

        /// <summary>
        /// An exception in any step is logged, and the remaining steps, including saving the
        /// CLEANED status and the update info, are skipped.
        /// </summary>
        protected override void Cleanup()
        {
            try
            {
                if (File.Exists(updaterAgentFile))
                    File.Delete(updaterAgentFile);

                if (Directory.Exists(UpdateUtility.GetAgentExtractedFolder()))
                    Directory.Delete(UpdateUtility.GetAgentExtractedFolder(),true);


                string agentHomePath = AgentUtility.GetHomePath();

                UpdateUtility.RemoveBackUpFiles(UpdateUtility.AgentStorePath);
                UpdateUtility.RemoveBackUpFiles(UpdateUtility.AgentX64Path);
                UpdateUtility.RemoveBackUpFiles(UpdateUtility.AgentX86Path);
                UpdateUtility.RemoveBackUpFiles(UpdateUtility.AgentNETFrameworkPath);

                AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", "Cleaning old agent data, if exists.", serviceDisplayName);
                SaveStatus((int)UpdaterStatus.CLEANED, string.Empty);
                updateInfo.Save();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat(" [{1}] {0}", string.Format("Clearing old backups failed : {0}", e), serviceDisplayName);
            }            

        }

        /// <summary>
        /// Returns null when no download URI can be built. Otherwise it returns the keys filename,
        /// uri, version and debug.enabled. The "version" value is the literal text "agent.version",
        /// not a version number.
        /// </summary>
        protected override Dictionary<string, string> GetUpdateDictionary()
        {
            //Rebuilding update URI
            Dictionary<string, string> parametersDictionary = new Dictionary<string, string>();

            //set file name
            parametersDictionary["filename"] = updaterAgentFile;

            var licenseKey = configManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.LicenseKey;
            string uri = GetAgentUpdateUri(agentInstanceInfo);
            LogEvent(string.Format(".NET Core Agent download URL is {0}.", string.IsNullOrEmpty(uri) ? "empty." : uri), LoggerEntryType.Information);

            if (string.IsNullOrEmpty(uri))
                return null;

            parametersDictionary["uri"] = uri;
            parametersDictionary["version"] = "agent.version";
            parametersDictionary["debug.enabled"] = AgentUtility.IsDebugEnvironment.ToString();

            return parametersDictionary;

        }

        /// <summary>
        /// The argument is only checked to exist as a file. SetNewAgent is always given
        /// updaterAgentFile and newAgentVersion.
        /// </summary>
        protected override void LaunchUpdater(string updateViewConfigFile)
        {
            if (string.IsNullOrEmpty(updateViewConfigFile) || !File.Exists(updateViewConfigFile))
            {
                return;
            }

            int result = DotNetCoreAgentUpdaterView.SetNewAgent(newAgentVersion, updaterAgentFile);
            string message = string.Empty;
            int status = (int)UpdaterStatus.UPDATE_COMPLETE;
            // Zero from SetNewAgent means success. Any other value is saved as a failure with its
            // code, so 3 gives "Update failed with the following error code : 3.". Both outcomes
            // end in UpdateStatus.
            if (result != 0)
            {
                status = (int)UpdaterStatus.UPDATE_FAILED;
                message = string.Format("Update failed with the following error code : {0}.", result);
                AgentLogger.Instance.Log.ErrorFormat(" [{1}] {0}", message, serviceDisplayName);
            }
            else
            {
                AgentLogger.Instance.Log.DebugFormat(" [{1}] {0}", string.Format("Agent updated successfully. Please restart the .NET Core application to start monitoring with latest agent."), serviceDisplayName);
                message = string.Format("Agent updated successfully. Please restart the .NET Core application to start monitoring with latest agent.");

            }
            UpdateStatus(status, message);
            
        }
        
    }
}
