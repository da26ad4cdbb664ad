/*
 * Keeps a current and a previous configuration of type T for one config file, and reloads the
 * current one when the file's last-write time moves forward. The constructor loads the current
 * config from the path and builds PrevConfig from it. Each later reload, whether from the file in
 * RefreshConfiguration or from a map in UpdateConfiguration, first pushes the current values into
 * PrevConfig, so old and new can be compared. RefreshConfiguration is meant to be called
 * repeatedly, and lastWriteTime decides whether a given call reloads.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Principal;


using DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Config
{
    public class ConfigurationHandler<T> : IConfigUpdate, IConfigurationHandler<T>, IConfigurationListener where T : class, IConfig
    {
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
        /// <summary>
        /// Starts at construction time, so edits made to the file before the handler existed do not
        /// count as a modification on the first refresh.
        /// </summary>
        private DateTime lastWriteTime = DateTime.UtcNow;
        private T agentConfig = default(T);
        private string configFilePath = string.Empty;
        public string ConfigFilePath
        {
            get
            {
                return configFilePath;
            }
        }
        public ConfigurationHandler(string configFilePath)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled)
                AgentLogger.Instance.Log.InfoFormat("Configuration manager created.. {0}", configFilePath);
            this.configFilePath = configFilePath;
            IsConfigurationModified = false;
            agentConfig = ConfigurationFactory<T>.GetConfigInstance(configFilePath);
            PrevConfig = ConfigurationFactory<T>.GetConfigInstance(agentConfig);
        }

        public T CurrentConfig
        {
            get
            {
                return agentConfig;
            }
        }

        public T PrevConfig { get; private set; }


        public bool CanSendConfig
        { get; set; }

        public bool IsConfigurationModified
        { get; private set; }

        public string ConfigurationFile
        {
            get { return configFilePath; }
        }

        public long LastModifiedTime
        {
            get
            {
                // Milliseconds since baseTime; a write time two seconds after baseTime gives 2000.
                // DateTime subtraction ignores Kind, so the UTC write time and the
                // unspecified-kind baseTime are compared as if both were UTC.
                return (long)(lastWriteTime - baseTime).TotalMilliseconds;
            }
        }

        public virtual bool RefreshConfiguration()
        {

            if (string.IsNullOrEmpty(configFilePath))
                return false;

            if (!File.Exists(configFilePath))
                return false;

            DateTime checkWriteTime = File.GetLastWriteTimeUtc(configFilePath);
            // Reset on each call that reaches the file check; the early returns above leave the
            // earlier flag value in place.
            IsConfigurationModified = false;
            if (checkWriteTime > lastWriteTime)
            {
                if (AgentLogger.Instance.Log.IsInfoEnabled)
                    AgentLogger.Instance.Log.Info("Config file modified..!; Config File : " + configFilePath);
                lastWriteTime = checkWriteTime;
                IsConfigurationModified = true;
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("LastModifiedTime: {0}", LastModifiedTime.ToString());
                // PrevConfig must take the current values before the reload below, or it would end
                // up holding the new ones.
                PrevConfig.UpdateConfiguration(agentConfig);
                agentConfig.UpdateConfiguration(configFilePath);
            }
            return true;
        }

        public void StopListening()
        {
            // With the path cleared, every later RefreshConfiguration returns false without
            // touching the file.
            configFilePath = string.Empty;
        }

        public void UpdateConfiguration(Hashtable configMap)
        {
            if (PrevConfig != null)
                PrevConfig.UpdateConfiguration(agentConfig);
            if (agentConfig != null)
                agentConfig.UpdateConfiguration(configMap);
        }

        public void SetLastModifiedTime()
        {
            // Aligns with the file's current write time, so the next refresh reloads only if the
            // file is written again after this call.
            lastWriteTime = File.GetLastWriteTimeUtc(configFilePath);
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
            agentConfig.UpdateMultiplier(multiplierMap);
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
            agentConfig.UpdateConfigFile(configMap); 
        }
        public void UpdateConfigFilePath(string configFile)
        {
           configFilePath = configFile;
           // MinValue makes the next RefreshConfiguration treat any existing file at the new path
           // as modified and reload from it.
           lastWriteTime = DateTime.MinValue;
        }
    }
}
