/*
 * Holds the settings for tracking background transactions: whether tracking and tracing are on, a
 * trace threshold, a tracking interval and a web-services flag. Values come from a property file
 * read at construction, with built-in defaults when the file is absent, from another instance, or
 * from a Hashtable of keyed updates. A separate sampling multiplier, set through UpdateMultiplier,
 * scales the interval that TrackingRequestInterval reports but leaves the stored interval alone.
 * ServerConfigMap exports the stored, unscaled values under the same keys the update methods read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.Config
{
// This class is used to set Profile the Background transaction
	public class BackgroundTransactionConfig : IBackgroundTransactionConfig, IConfig
	{
        /// <summary>
        /// Raw threshold as configured; TraceThreshold reports it times 1000, so the default 2 is
        /// exposed as 2000.
        /// </summary>
        private float traceT;
        /// <summary>
        /// Unscaled interval; only TrackingRequestInterval applies samplingFactorMultiplier to it.
        /// </summary>
        private int transactionTrackingRequestInterval;
        /// <summary>
        /// Stays null when no config file is found, until Initialize replaces it with an empty
        /// reader so that every lookup falls back to its default.
        /// </summary>
        private PropertyFileReader configProp = null;
        /// <summary>
        /// Starts at 1, so the constructor that copies another instance divides the copied interval
        /// by 1 and leaves it unchanged.
        /// </summary>
        private int samplingFactorMultiplier = 1;

        public BackgroundTransactionConfig()
        {
            // The agent's main config path may not exist; Initialize then applies defaults.
            string confFile = AgentUtility.GetConfigPath();
            Initialize(confFile);
        }

        public BackgroundTransactionConfig(string confFile)
        {
            Initialize(confFile);
        }

        public BackgroundTransactionConfig(IBackgroundTransactionConfig bgTransactionConfig)
        {
            
            // The argument must also implement IConfig or this cast throws InvalidCastException;
            // Initialize is not run, so IsInitialized stays false and configProp stays null.
            UpdateConfiguration((IConfig)bgTransactionConfig);
        }

        #region IBackgroundTransactionConfig

        public bool BackgroundTransaction { get; private set; }

        public bool IsTraceEnabled { get; private set; }

        public float TraceThreshold
        {
            // Example: traceT 2.5 gives 2500; UpdateConfiguration(IConfig) divides by 1000 to undo
            // this.
            get { return traceT*1000; }
            private set { traceT = value; }
        }

        public int TrackingRequestInterval
        {
            get
            {
                // Example: a stored interval of 1 with multiplier 5 reports 5.
                return samplingFactorMultiplier*transactionTrackingRequestInterval;
            }
        }

        public bool EnableWebServices { get; private set; } = false;

        #endregion

        #region IConfiguration

        public Dictionary<string, object> AgentConfigMap
        {
            get
            {
                return null;
            }
        }

        public Dictionary<string, object> ServerConfigMap
        {
            get
            {
                Dictionary<string, object> temp = new Dictionary<string, object>();
                temp["bgtransaction.tracking.enabled"] = BackgroundTransaction;
                temp["bgtransaction.trace.enabled"] = IsTraceEnabled;
                // Exports the raw traceT and the unscaled interval, not the values the properties
                // report.
                temp["bgtransaction.trace.threshold"] = traceT;
                temp["bgtransaction.tracking.request.interval"] = transactionTrackingRequestInterval;
                temp["bgtransaction.enable.web.services"] = EnableWebServices;
                return temp;
            }
        }

        public Dictionary<string, object> HiddenConfigMap
        {
            get
            {
                return null;
            }
        }

        public void UpdateConfiguration(Hashtable configMap)
        {
            if (configMap == null)
            {
                return;
            }
            // Keys are applied one after another; if a conversion throws, keys already applied
            // stay, later ones are skipped, and the error is only logged.
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating " + "Configuration for background config...!");
                // Only keys present in the map change; absent ones keep their current value.
                if (configMap.ContainsKey("bgtransaction.tracking.enabled"))
                    BackgroundTransaction = Convert.ToBoolean(configMap["bgtransaction.tracking.enabled"]);
                if (configMap.ContainsKey("bgtransaction.trace.enabled"))
                    IsTraceEnabled = Convert.ToBoolean(configMap["bgtransaction.trace.enabled"]);
                if (configMap.ContainsKey("bgtransaction.trace.threshold"))
                    traceT = Convert.ToSingle(configMap["bgtransaction.trace.threshold"]);
                if (configMap.ContainsKey("bgtransaction.tracking.request.interval"))
                    transactionTrackingRequestInterval = Convert.ToInt32(configMap["bgtransaction.tracking.request.interval"]);
                if (configMap.ContainsKey("bgtransaction.enable.web.services"))
                    EnableWebServices = Convert.ToBoolean(configMap["bgtransaction.enable.web.services"]);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while updating background transaction configuration : {0}", e.Message);
            }
        }

        public void UpdateConfiguration(IConfig config)
        {
            IBackgroundTransactionConfig temp = config as IBackgroundTransactionConfig;
            if (temp != null)
            {
                BackgroundTransaction = temp.BackgroundTransaction;
                IsTraceEnabled = temp.IsTraceEnabled;
                // Reverses the scaling of both getters: a source TraceThreshold of 2000 gives
                // traceT 2, and a source interval of 6 with a local multiplier of 3 gives 2;
                // integer division truncates, so 7 with multiplier 3 also gives 2.
                traceT = temp.TraceThreshold / 1000;
                transactionTrackingRequestInterval = temp.TrackingRequestInterval / samplingFactorMultiplier;
                EnableWebServices = temp.EnableWebServices;
            }
        }

        public void UpdateConfiguration(string configFile)
        {
            return;
        }

        public bool IsInitialized { get; private set; }

        public string PrintConfig()
        {
            // Shows the raw traceT but the multiplied TrackingRequestInterval.
            return string.Format("TrackingEnabled: {0}, TraceEnabled: {1}, TraceThreshold: {2}, TrackingRequestInterval: {3}, EnableWebServices : {4}", BackgroundTransaction, IsTraceEnabled, traceT, TrackingRequestInterval, EnableWebServices);
        }

        #endregion

        private void Initialize(string confFile)
        {
            // IsInitialized becomes true only when the file exists and was read.
            if (!String.IsNullOrEmpty(confFile) && File.Exists(confFile))
            {
                configProp = PropertyFileReader.ReadFromFile(confFile);
                IsInitialized = true;
            }
            if(configProp == null)
                configProp = new PropertyFileReader(new System.Collections.Specialized.StringDictionary());

            // Defaults when a key is missing: tracking on, tracing on, threshold 2, interval 1,
            // web services off.
            BackgroundTransaction = configProp.GetBooleanProperty("bgtransaction.tracking.enabled", true);
            IsTraceEnabled = configProp.GetBooleanProperty("bgtransaction.trace.enabled", true);
            traceT = configProp.GetFloatProperty("bgtransaction.trace.threshold", 2);
            transactionTrackingRequestInterval = configProp.GetIntProperty("bgtransaction.tracking.request.interval", 1);
            EnableWebServices = configProp.GetBooleanProperty("bgtransaction.enable.web.services", false);

            // Passing null resets the multiplier to 1, so a fresh load starts unscaled.
            UpdateMultiplier(null);
        }

        // the File name "background_transaction.conf" cannot be changed as the name is expected in this
	    // exact format in other machines. Only if the same name is found in the conf folder, the config
		// will be read else not.
        public static string GetConfigFile()
        {
            // Returns only a leading separator plus the name, e.g. "\background_transaction.conf"
            // on Windows, not a full path.
            char dirSep = System.IO.Path.DirectorySeparatorChar;
            return dirSep + "background_transaction.conf";
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
            // A null map resets the multiplier to 1 and warns only if it held another value; a map
            // without the interval key changes nothing.
            if (multiplierMap == null)
            {
                if (samplingFactorMultiplier != 1)
                {
                    if(AgentLogger.Instance.Log.IsWarnEnabled)
                        AgentLogger.Instance.Log.Warn("SamplingFactor multiplier for BG txns reset to 1.");
                }
                samplingFactorMultiplier = 1;
            }
            else if (multiplierMap.ContainsKey("bgtransaction.tracking.request.interval"))
            {
                // Convert.ToInt32 is not guarded here, so a non-numeric value throws to the
                // caller; a value equal to the current one causes no change and no log.
                int samplingFactor = Convert.ToInt32(multiplierMap["bgtransaction.tracking.request.interval"]);
                if (samplingFactor != samplingFactorMultiplier)
                {
                    samplingFactorMultiplier = samplingFactor;
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("SamplingFactor multiplier for BG txns set to " + samplingFactorMultiplier);
                }
            }
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
            return;
        }
	}
}
