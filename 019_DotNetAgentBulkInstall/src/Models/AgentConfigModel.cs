/*
 * Holds agent install settings: the license-key choice and the paths to the APM config and
 * app-filter files. By default the constructor uses the current license key and keeps the key
 * field disabled. It then checks the file system for each file at its Utility path. A file that
 * exists is marked present and its path becomes the default; a missing file leaves the flag false
 * and the path null.
 */
namespace DotNetAgent.BulkInstall.Models
{
    using WelreRel.DotNetAgent.Logging;
    using System;
    using System.IO;

    public class AgentConfigModel
    {
        public bool UseCurrentLicenseKeyChecked { get; set; }
        public bool LicenseKeyEnabled { get; set; }
        public string LicenseKey { get; set; }
        public string AppFilterConfigFilePath { get; set; }
        public bool IsAppFilterFilePresent { get; set; }
        public string ApmConfigFilePath { get; set; }
        public bool IsApmConfigFilePresent { get; set; }

        public AgentConfigModel()
        {
            UseCurrentLicenseKeyChecked = true;
            LicenseKeyEnabled = false;
            SetCurrentApmConfigFilePath();
            SetCurrentAppFilterPath();
        }

        private void SetCurrentApmConfigFilePath()
        {
            try
            {
                // Only an existing file counts, so the path is left unset rather than pointing at
                // nothing.
                if (File.Exists(Utils.Utility.CalteRioConfPath))
                {
                    // The flag and the path are set together, so IsApmConfigFilePresent is true
                    // exactly when the default path was filled in here.
                    IsApmConfigFilePresent = true;
                    ApmConfigFilePath = Utils.Utility.CalteRioConfPath;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}",ex.ToString());
            }
        }

        private void SetCurrentAppFilterPath()
        {
            try
            {
                if (File.Exists(Utils.Utility.AppFiltersConfPath))
                {
                    // The flag and the path are set together, so IsAppFilterFilePresent matches
                    // whether the default path was filled in.
                    IsAppFilterFilePresent = true;
                    AppFilterConfigFilePath = Utils.Utility.AppFiltersConfPath;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }
    }
}
