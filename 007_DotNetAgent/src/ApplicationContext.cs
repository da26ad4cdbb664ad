using System;
using System.Diagnostics;
#if STANDALONE_AGENT
#endif
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using DotNetAgent.Config;

namespace DotNetAgent
{
    /// <summary>
    /// Application Context
    /// </summary>
    public class ApplicationContext
    {
        // App Pool Id (if applicable)
        private string _appPoolId;

        /// <summary>
        /// Configuration Manager
        /// </summary>
        public IConfigurationManager ConfigManager { get; set; }

        /// <summary>
        /// XML Configuration Service
        /// </summary>
        public IXmlConfigurationService XmlConfigService { get; set; }

        /// <summary>
        /// Current process instance
        /// </summary>
        public Process CurrentProcess { get; set; }

        /// <summary>
        /// Operating System Platform
        /// </summary>
        public PlatformID Platform { get; set; }

        /// <summary>
        /// Application Path - physical path
        /// </summary>
        public string ApplicationPath { get; set; }

        public string AppPoolId
        {
            get
            {
                return _appPoolId ?? (_appPoolId = GetAppPoolId());
            }
        }

        private string GetAppPoolId()
        {
            return Environment.GetEnvironmentVariable("APP_POOL_ID") 
                ?? Shell32Utility.TryGetAppNameFromCmdLine();   // Standalone Agent
        }
    }
}
