/*
 * Holds the settings for one update: download source, local file name, version, install options
 * and proxy. Uri, FileName, Version, parameters, secondary source and install directory are fixed
 * by the constructor. Method, Data, the debug flag, the proxy and the installation type can still
 * be set afterwards. Controllers read this object through the view and call IsValid before
 * downloading.
 */
using AutoUpdate.Enumerations;
using System;

namespace AutoUpdate
{
    public class AutoUpdateConfig
    {
        public AutoUpdateConfig(string uri, string appVersion, string fileName, string commandLineParams = "",
                                    string secondaryUri = "", InstallTypeEnum installationType = InstallTypeEnum.InstallOrUpdate, string installDir = "")
        {
            Uri = uri;
            Version = appVersion;
            FileName = fileName;
            CommandLineParameters = commandLineParams;
            SecondaryUri = secondaryUri;
            InstallationType = installationType;
            InstallDir = installDir;
        }

        public string Uri { get; private set; }

        public string SecondaryUri { get; private set; }

        public string Version { get; private set; }

        public string FileName { get; private set; }

        public string CommandLineParameters { get; private set; }

        public string Method{get;set;}

        public string Data { get; set; }

        public bool IsDebugEnvironment { get; set; }

        public string InstallDir { get; private set; }

        // "user:password@host:port" of the proxy the download goes through; empty for none.
        public string ProxyConfig { get; set; }

        
        public InstallTypeEnum InstallationType { get; set; }

        /// <summary>
        /// Requires only a non-empty Uri and FileName; subclasses add their own checks on top of
        /// this.
        /// </summary>
        public virtual bool IsValid()
        {
            return (!string.IsNullOrEmpty(Uri) && !string.IsNullOrEmpty(FileName));
        }
    }
}
