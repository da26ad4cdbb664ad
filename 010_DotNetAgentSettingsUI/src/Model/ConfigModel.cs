/*
 * Loads the agent's configuration files into per-section models for the settings UI. Initialize
 * parses the main config file once into a DotNetAgentConfig and passes that same instance to every
 * section model it builds, so they all read one parsed source. The service,
 * background-transaction, app-filter and updater sections each have their own Initialize method.
 * Each Initialize method catches any exception and logs only its message, so a failed load leaves
 * the affected properties null or unchanged instead of throwing. None of these methods reads a
 * property that another one sets.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.SettingsUI.Utilities;
using WelreRel.DotNetAgent.Logging;
using System;

namespace DotNetAgent.SettingsUI.Model
{
    public class ConfigModel
    {
        #region Proiperties

        /// <summary>
        /// Set by Initialize, and null until Initialize has run.
        /// </summary>
        public string ConfigFile { get; private set; }
        public string ServiceConfigFile { get; private set; }
        public string BgTransactionConfigFile { get; set; }
        /// <summary>
        /// Backing field for Config. Only Initialize assigns it, and every section model created
        /// there shares it.
        /// </summary>
        private DotNetAgentConfig config;
        public DotNetAgentConfig Config { get { return this.config; } }
        public ApmConfigModel ApmConfig { get; private set; }
        public SequenceTrackConfigModel SequenceTrackConfig { get; private set; }
        public PerformanceConfigModel PerformanceConfig { get; private set; }
        public SqlConfigModel SqlConfig { get; private set; }
        public Site24x7ConfigModel Site24x7Config { get; private set; }
        public LogConfigModel LogConfig { get; private set; }
        public HttpParamsConfigModel HttpParamsConfig { get; private set; }
        public AgentSettingsConfigModel AgentSettingsConfig { get; private set; }
        public ServiceConfigModel ServiceConfig { get; private set; }
        public BackgroundTransactionConfigModel BgTransactionConfig { get; set; }
        public AppFilterConfigModel AppFilterConfig { get; private set; }
        public WindowsAppFilterConfigModel WindowsAppFilterConfig { get; private set; }
        public StandAloneAppFilterConfigModel StandAloneAppFilterConfig { get; private set; }
        public UpdaterConfig UpdateConfig { get; private set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Does no work, so all sections stay null until their Initialize method is called.
        /// </summary>
        public ConfigModel()
        {
          
        }
        #endregion

        /// <summary>
        /// Initialize copies this from the parsed config, but it can be set afterwards, so the UI
        /// can hold an edited value separate from Config.
        /// </summary>
        public int TransactionTrackingRequestInterval { get; set; }

        public void Initialize(string configFile)
        {
            try
            {
                this.ConfigFile = configFile;
                // Parsing has to come first because every section model below is built from this
                // instance. If parsing throws, ConfigFile is already updated, but the section
                // models keep their previous values, which are null on a first call.
                this.config = new DotNetAgentConfig(this.ConfigFile);
                this.ApmConfig = new ApmConfigModel(this.config);
                this.SequenceTrackConfig = new SequenceTrackConfigModel(this.config);
                this.PerformanceConfig = new PerformanceConfigModel(this.config);
                this.SqlConfig = new SqlConfigModel(this.config);
                this.Site24x7Config = new Site24x7ConfigModel(this.config);
                this.LogConfig = new LogConfigModel(this.config);
                this.HttpParamsConfig = new HttpParamsConfigModel(this.config);
                this.AgentSettingsConfig = new AgentSettingsConfigModel(this.config);               
                // This copy runs last, so if any section model constructor above throws, it is
                // skipped.
                this.TransactionTrackingRequestInterval = this.config.TransactionTrackingRequestInterval;
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the caller's only sign of failure is properties
                // that are null or stale.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while initializing configuration {0}", ex.Message);
            }
        }

        public void InitializeServiceConfiguration(string serviceConfigFile)
        {
            try
            {
                this.ServiceConfigFile = serviceConfigFile;
                this.ServiceConfig = new ServiceConfigModel(this.ServiceConfigFile);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception intializing service configuration {0}", ex.Message);
            }
        }
        public void InitializeBackgroundConfiguration(string backgroundConfigFile)
        {
            try
            {
                this.BgTransactionConfigFile = backgroundConfigFile;
                // The path is stored before the model is built, so it stays recorded even if
                // construction throws.
                this.BgTransactionConfig = new BackgroundTransactionConfigModel(backgroundConfigFile);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing Background configuration :{0}", ex.Message);
            }
        }

        public void InitializeAppFilterConfiguration(string appFilterConfigFile,string appFilterConfigFileNetCore)
        {
            try
            {
                // Both file paths go into one AppFilterConfigModel. If its constructor throws,
                // AppFilterConfig is left unchanged.
                this.AppFilterConfig = new AppFilterConfigModel(appFilterConfigFile, appFilterConfigFileNetCore);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing App Filter configuration :{0}", ex.Message);
            }
        }
        public void InitializeWindowsAppFilterConfiguration(string appFilterConfigFile)
        {
            try
            {
                this.WindowsAppFilterConfig = new WindowsAppFilterConfigModel(appFilterConfigFile);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing App Filter configuration :{0}", ex.Message);
            }
        }

        public void InitializeStandAloneAppFilterConfiguration(string appFilterConfigFile)
        {
            try
            {
                this.StandAloneAppFilterConfig = new StandAloneAppFilterConfigModel(appFilterConfigFile);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing App Filter configuration :{0}", ex.Message);
            }
        }

        public void InitializeUpdateConfig(string updateConfigFile) 
        {
            try
            {
                this.UpdateConfig = new UpdaterConfig();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exceptiont initializing updater configuration : {0}", ex.Message);
            }
        }
    }
}
