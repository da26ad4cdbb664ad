/*
 * Keeps one configuration handler per config interface type for the application, plus a separate
 * handler map per sequence name for transaction-specific settings, and routes reads, server
 * updates, refreshes and file edits to them. Initialize registers handlers from fixed file names,
 * and GetCurrentConfig finds a handler by type and returns its CurrentConfig. The sequence-name
 * overload of GetCurrentConfig looks in that sequence's own map first. Server pushes enter through
 * UpdateConfigFromServer, which sets the modified flags, hands the whole map to every application
 * handler and rebuilds the sequence maps from scratch. RefreshConfiguration reloads the listening
 * handlers, raises ConfigRefreshed and then checks the debug-mode deadline, which can rewrite the
 * agent config file to turn debug mode off. The Get*ConfigMap methods flatten several handlers'
 * key/value maps into one Hashtable, where later sources overwrite earlier keys.
 */
using System;
using System.Collections;
using WelreRel.DotNetAgent.Logging;
using System.Collections.Concurrent;
using DotNetAgent.Util;
using System.IO;
using DotNetAgent.BasicTypes.Config;
using System.Collections.Generic;

namespace DotNetAgent.Config
{
    /// <summary>
    /// The lookup methods catch and log their own exceptions and return a default (null, false,
    /// string.Empty or long.MinValue), so a missing or broken handler shows up as missing config
    /// rather than as an error.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// Set true by UpdateConfigFromServer whenever it receives a non-null map; in this class
        /// only SetAppSpecificConfigModified sets it back to false.
        /// </summary>
        public bool IsAppSpecificConfigModified { get; private set; }
        /// <summary>
        /// Set true only when a server map contains "transaction_specific_config"; a server map
        /// without that key leaves its previous value untouched.
        /// </summary>
        public bool IsTransactionSpecificConfigModified { get; private set; }
        /// <summary>
        /// Raised by RefreshConfiguration after the listening handlers have refreshed and before
        /// the debug-mode check; the update methods do not raise it.
        /// </summary>
        public event EventHandler<EventArgs> ConfigRefreshed;
        /// <summary>
        /// Holds the directory exactly as passed to the constructor or UpdateConfigDirPath, so it
        /// can be null or empty even when Initialize fell back to the agent path.
        /// </summary>
        public string ConfigDirPath { get; private set; }

        /// <summary>
        /// Length of debug mode in hours, copied from the agent config when the timer starts and
        /// added to UtcNow with AddHours; zero when no timer is running.
        /// </summary>
        private long debugModeInterval = 0;
        /// <summary>
        /// Deadline after which debug mode is switched off; DateTime.MinValue marks "no timer
        /// started" and is what CheckDebugModeTimer tests for.
        /// </summary>
        private DateTime nextDebugModeClearInterval = DateTime.MinValue;
        /// <summary>
        /// Maps each config interface type to its handler. Values are stored as object because each
        /// is an IConfigurationHandler&lt;T&gt; for a different T; lookups cast back with as and
        /// treat a failed cast like a missing entry.
        /// </summary>
        private ConcurrentDictionary<Type, object> appSpecificConfigMap;
        /// <summary>
        /// Maps a sequence name to its own type-to-handler map, which holds only the IAgentConfig,
        /// ITransactionRewriterConfig, ISequenceDropperConfig and IBackgroundTransactionConfig
        /// handlers; it is emptied and rebuilt on every transaction-specific update.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<Type, object>> txnSpecificConfigMap;

        /// <summary>
        /// Leaves both maps empty and does not call Initialize, so every GetCurrentConfig returns
        /// null until handlers are added.
        /// </summary>
        public ConfigurationManager()
        {
            appSpecificConfigMap = new ConcurrentDictionary<Type, object>();
            txnSpecificConfigMap = new ConcurrentDictionary<string, ConcurrentDictionary<Type, object>>();
        }
        /// <summary>
        /// Chains to the parameterless constructor first so the maps exist before Initialize
        /// registers handlers into them.
        /// </summary>
        public ConfigurationManager(string configDir)
            : this()
        {
            ConfigDirPath = configDir;
            Initialize(configDir);
        }

        /// <summary>
        /// Drops the handler for T from the application map if one is registered. Afterwards the
        /// lookups for T return their defaults, and RefreshConfiguration and the update loops no
        /// longer reach it.
        /// </summary>
        public void RemoveConfig<T>(String configFile) where T : class, IConfig
        {
            try
            {
                if (appSpecificConfigMap.ContainsKey(typeof(T)))
                {
                    object riff = null;
                    appSpecificConfigMap.TryRemove(typeof(T), out riff);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception removing from ConfigurationManager for type {1} : {0} ", e.Message, typeof(T));
            }
        }

        /// <summary>
        /// Reads the application-level handler for T and returns null when T was never registered
        /// or its handler failed to construct.
        /// </summary>
        public T GetCurrentConfig<T>() where T : class, IConfig
        {
            return GetConfigHandler<T>(appSpecificConfigMap);
        }

        /// <summary>
        /// Uses the sequence's own handler map when the name is non-empty and registered, and
        /// otherwise falls back to the application map. The fallback happens only at the map level:
        /// for a known sequence, asking for a type outside its four handlers, such as
        /// IUpdaterConfig, returns null instead of the application config.
        /// </summary>
        public T GetCurrentConfig<T>(string sequenceName) where T : class, IConfig
        {
            if (!string.IsNullOrEmpty(sequenceName))
            {
                ConcurrentDictionary<Type, object> configHandlerMap;
                // TryGetValue leaves configHandlerMap null both when the name is absent and while
                // a rebuild has nulled the entry, so both cases fall through to the application
                // config.
                txnSpecificConfigMap.TryGetValue(sequenceName, out configHandlerMap);
                if (configHandlerMap != null)
                {
                    return GetConfigHandler<T>(configHandlerMap);
                }
            }
            return GetCurrentConfig<T>();
        }

        /// <summary>
        /// Shared lookup for both GetCurrentConfig overloads. It finds the handler by typeof(T),
        /// casts it and returns its CurrentConfig. It returns null for a missing key, for a handler
        /// of another type, or when an exception is thrown, which is logged.
        /// </summary>
        private T GetConfigHandler<T>(ConcurrentDictionary<Type, object> configHandlerMap) where T : class, IConfig
        {

            object configHandlerObject = null;
            T config = null;
            try
            {
                configHandlerMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        config = configHandler.CurrentConfig;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetCurrentConfig : {0} ", e.Message);
            }
            return config;
        }

        /// <summary>
        /// Returns the later of the agent and updater modification times. A missing handler
        /// contributes long.MinValue, so with only the agent handler at 1000 the result is 1000,
        /// and with neither registered it is long.MinValue.
        /// </summary>
        public long GetLastModifiedTime()
        {
            long lastModifiedTime = Math.Max(GetLastModifiedTime<IAgentConfig>(), GetLastModifiedTime<IUpdaterConfig>());
            return lastModifiedTime;
        }

        /// <summary>
        /// long.MinValue is the "no handler" value, so it never wins the Math.Max in
        /// GetLastModifiedTime.
        /// </summary>
        private long GetLastModifiedTime<T>() where T : class, IConfig
        {

            object configHandlerObject = null;
            long lastModifiedTime = long.MinValue;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        lastModifiedTime = configHandler.LastModifiedTime;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetLastModifiedTime : {0} ", e.Message);
            }
            return lastModifiedTime;
        }

        /// <summary>
        /// Reads the CanSendConfig flag of T's handler and returns false when the handler is
        /// missing or the lookup throws.
        /// </summary>
        private bool GetCanSendConfig<T>() where T : class, IConfig
        {

            object configHandlerObject = null;
            bool canSend = false;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        canSend = configHandler.CanSendConfig;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetCanSendConfig : {0} ", e.Message);
            }
            return canSend;
        }

        /// <summary>
        /// Writes the flag on T's handler; with no matching handler the call does nothing and
        /// reports no error.
        /// </summary>
        private void SetCanSendConfig<T>(bool canSendConfig) where T : class, IConfig
        {

            object configHandlerObject = null;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        configHandler.CanSendConfig = canSendConfig;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.SetCanSendConfig : {0} ", e.Message);
            }
        }

        /// <summary>
        /// The public flag lives on the IAgentConfig handler alone; the other handlers' flags are
        /// not touched.
        /// </summary>
        public void SetCanSendConfig(bool canSendConfig)
        {
            SetCanSendConfig<IAgentConfig>(canSendConfig);
        }

        /// <summary>
        /// Mirrors SetCanSendConfig and reads the IAgentConfig handler's flag only.
        /// </summary>
        public bool GetCanSendConfig()
        {
            return GetCanSendConfig<IAgentConfig>();
        }

        public void SetAppSpecificConfigModified(bool isModified)
        {
            IsAppSpecificConfigModified = isModified;
        }

        public void SetTransactionSpecificConfigModified(bool isModified)
        {
            IsTransactionSpecificConfigModified = isModified;
        }

        /// <summary>
        /// Reports the handler's own IsConfigurationModified value for T, which is separate from
        /// the manager-level IsAppSpecificConfigModified flag; returns false when the handler is
        /// missing.
        /// </summary>
        public bool GetIsConfigModified<T>() where T : class, IConfig
        {
            object configHandlerObject = null;
            bool configModified = false;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        configModified = configHandler.IsConfigurationModified;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetIsConfigModified : {0} ", e.Message);
            }
            return configModified;
        }

        /// <summary>
        /// Gives the same result as GetIsConfigModified&lt;IAgentConfig&gt;(), written out without
        /// the generic parameter.
        /// </summary>
        public bool GetIsConfigModified()
        {
            bool configModified = false;
            try
            {
                object configHandlerObject = null;
                appSpecificConfigMap.TryGetValue(typeof(IAgentConfig), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<IAgentConfig>;
                    if (configHandler != null)
                        configModified = configHandler.IsConfigurationModified;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetIsConfigModified : {0} ", e.Message);
            }
            return configModified;
        }

        /// <summary>
        /// Returns the handler's PrevConfig for T, or null when the handler is missing or the
        /// lookup throws.
        /// </summary>
        public T GetPrevConfig<T>() where T : class, IConfig
        {
            object configHandlerObject = null;
            T config = null;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        config = configHandler.PrevConfig;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetPrevConfig : {0} ", e.Message);
            }
            return config;
        }

        /// <summary>
        /// Returns string.Empty rather than null when no handler exists. Callers depend on this:
        /// File.Exists on an empty string is false, so RemoveConfigFile and ResetDebugModeConfig
        /// then touch no file.
        /// </summary>
        public string GetConfigFile<T>() where T : class, IConfig
        {
            object configHandlerObject = null;
            string config = string.Empty;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        config = configHandler.ConfigurationFile;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetConfigFile : {0} ", e.Message);
            }
            return config;
        }

        /// <summary>
        /// Asks each application handler that is also an IConfigurationListener to refresh, then
        /// raises ConfigRefreshed, then checks the debug-mode deadline. All three steps share one
        /// try, so an exception from one listener skips the remaining listeners, the event and the
        /// debug check.
        /// </summary>
        public void RefreshConfiguration()
        {
            try
            {
                // Keys on a ConcurrentDictionary returns a snapshot, so the loop sees the handlers
                // that were registered when it started.
                foreach (Type key in appSpecificConfigMap.Keys)
                {
                    object riff = appSpecificConfigMap[key];
                    if (riff != null)
                    {
                        var configListener = riff as IConfigurationListener;
                        if (configListener != null)
                            configListener.RefreshConfiguration();
                    }
                }

                // The delegate is read into a local before the null test; when there are no
                // subscribers nothing is raised.
                EventHandler<EventArgs> configRefreshedHandler = ConfigRefreshed;

                if (configRefreshedHandler != null)
                {
                    ConfigRefreshed(this, EventArgs.Empty);
                }
                // This is the only place the deadline is checked, so debug mode can end only as
                // often as RefreshConfiguration is called.
                CheckDebugModeTimer();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.RefreshConfiguration : {0} ", e.Message);
            }
        }
         
        /// <summary>
        /// Stops every handler that implements IConfigurationListener. Unlike the other loops it
        /// has no catch, so an exception from one handler reaches the caller and later handlers are
        /// not asked to stop.
        /// </summary>
        public void StopListening()
        {
            foreach (Type key in appSpecificConfigMap.Keys)
            {
                object riff = appSpecificConfigMap[key];
                if (riff != null)
                {
                    var configListener = riff as IConfigurationListener;
                    if (configListener != null)
                        configListener.StopListening();
                }
            }
        }

        /// <summary>
        /// Hands the same Hashtable to every application handler that implements IConfigUpdate, and
        /// each handler receives the whole map. Handlers that do not implement the interface are
        /// skipped.
        /// </summary>
        public void UpdateConfiguration(Hashtable configMap)
        {
            try
            {
                foreach (Type key in appSpecificConfigMap.Keys)
                {
                    object riff = appSpecificConfigMap[key];
                    if (riff != null)
                    {
                        var configUpdate = riff as IConfigUpdate;
                        if (configUpdate != null)
                            configUpdate.UpdateConfiguration(configMap);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.UpdateConfiguration : {0} ", e.Message);
            }
        }

        /// <summary>
        /// Does the same fan-out as the public overload but over a given map. It is used to fill a
        /// sequence's freshly built handlers from that sequence's config.
        /// </summary>
        private void UpdateConfiguration(Hashtable configMapSource, ConcurrentDictionary<Type, object> configHandlerMap)
        {
            try
            {
                foreach (Type key in configHandlerMap.Keys)
                {
                    object riff = configHandlerMap[key];
                    if (riff != null)
                    {
                        var configUpdate = riff as IConfigUpdate;
                        if (configUpdate != null)
                            configUpdate.UpdateConfiguration(configMapSource);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.UpdateConfiguration : {0} ", e.Message);
            }
        }

        /// <summary>
        /// Pushes the multiplier map to every application handler that implements IConfigUpdate; as
        /// in the other loops, one failing handler stops the rest and the failure is only logged.
        /// </summary>
        public void UpdateMultiplier(Hashtable multiplierMap)
        {
            try
            {
                foreach (Type key in appSpecificConfigMap.Keys)
                {
                    object riff = appSpecificConfigMap[key];
                    if (riff != null)
                    {
                        var configUpdate = riff as IConfigUpdate;
                        if (configUpdate != null)
                            configUpdate.UpdateMultiplier(multiplierMap);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.UpdateConfiguration : {0} ", e.Message);
            }
        }

        /// <summary>
        /// Builds a Hashtable keyed by sequence name. Each value merges the ServerConfigMap of the
        /// sequence's agent, background-transaction and sequence-dropper configs in that order, so
        /// on a shared key the sequence-dropper value wins. The transaction-rewriter handler of
        /// each sequence is not read.
        /// </summary>
        public Hashtable GetTransactionSpecificConfigMap()
        {
            Hashtable configMap = new Hashtable();
            try
            {
                // An exception for any sequence ends the loop, and the sequences already added are
                // returned.
                foreach (string keyTxn in txnSpecificConfigMap.Keys)
                {
                    Hashtable kvp = new Hashtable();
                    // Each GetCurrentConfig call here goes through the sequence map and falls back
                    // to the application config only if the sequence vanished after Keys was read.
                    if (GetCurrentConfig<IAgentConfig>(keyTxn).ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> keyVal in GetCurrentConfig<IAgentConfig>(keyTxn).ServerConfigMap)
                        {
                            kvp[keyVal.Key] = keyVal.Value;
                        }
                    }

                    if (GetCurrentConfig<IBackgroundTransactionConfig>(keyTxn).ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> keyVal in GetCurrentConfig<IBackgroundTransactionConfig>(keyTxn).ServerConfigMap)
                        {
                            kvp[keyVal.Key] = keyVal.Value;
                        }
                    }

                    if (GetCurrentConfig<ISequenceDropperConfig>(keyTxn).ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> keyVal in GetCurrentConfig<ISequenceDropperConfig>(keyTxn).ServerConfigMap)
                        {
                            kvp[keyVal.Key] = keyVal.Value;
                        }
                    }
                    // Add cannot collide here, because the keys come from a dictionary and each
                    // name appears once.
                    configMap.Add(keyTxn, kvp);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetConfigMap : {0} ", e.Message);
            }
            return configMap;
        }

        /// <summary>
        /// Flattens every application config into one map. For each type the server, agent and
        /// hidden maps are copied in that order, and the types are visited as agent, transaction
        /// rewriter, sequence dropper, background transaction, updater and custom instrumentation.
        /// Indexer assignment overwrites, so a key present in both the agent's ServerConfigMap and
        /// the updater's AgentConfigMap ends up with the updater's value.
        /// </summary>
        public Hashtable GetConfigMap()
        {
            Hashtable configMap = new Hashtable();
            try
            {
                // Each config is null-checked first, so a type with no handler is skipped instead
                // of aborting the merge.
                if (GetCurrentConfig<IAgentConfig>() != null)
                {
                    if (GetCurrentConfig<IAgentConfig>().ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IAgentConfig>().ServerConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<IAgentConfig>().AgentConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IAgentConfig>().AgentConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<IAgentConfig>().HiddenConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IAgentConfig>().HiddenConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                }

                if (GetCurrentConfig<ITransactionRewriterConfig>() != null)
                {
                    if (GetCurrentConfig<ITransactionRewriterConfig>().ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ITransactionRewriterConfig>().ServerConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                    if (GetCurrentConfig<ITransactionRewriterConfig>().AgentConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ITransactionRewriterConfig>().AgentConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                    if (GetCurrentConfig<ITransactionRewriterConfig>().HiddenConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ITransactionRewriterConfig>().HiddenConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                }

                if (GetCurrentConfig<ISequenceDropperConfig>() != null)
                {
                    if (GetCurrentConfig<ISequenceDropperConfig>().ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ISequenceDropperConfig>().ServerConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                    if (GetCurrentConfig<ISequenceDropperConfig>().AgentConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ISequenceDropperConfig>().AgentConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                    if (GetCurrentConfig<ISequenceDropperConfig>().HiddenConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ISequenceDropperConfig>().HiddenConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                }

                if (GetCurrentConfig<IBackgroundTransactionConfig>() != null)
                {
                    if (GetCurrentConfig<IBackgroundTransactionConfig>().ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IBackgroundTransactionConfig>().ServerConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                    if (GetCurrentConfig<IBackgroundTransactionConfig>().AgentConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IBackgroundTransactionConfig>().AgentConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<IBackgroundTransactionConfig>().HiddenConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IBackgroundTransactionConfig>().HiddenConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                }

                if (GetCurrentConfig<IUpdaterConfig>() != null)
                {
                    if (GetCurrentConfig<IUpdaterConfig>().ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().ServerConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<IUpdaterConfig>().AgentConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().AgentConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<IUpdaterConfig>().HiddenConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().HiddenConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                }
                // Custom instrumentation comes last, so its keys override every earlier source.
                if (GetCurrentConfig<ICustomInstrumentationConfig>() != null)
                {
                    if (GetCurrentConfig<ICustomInstrumentationConfig>().ServerConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ICustomInstrumentationConfig>().ServerConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<ICustomInstrumentationConfig>().AgentConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ICustomInstrumentationConfig>().AgentConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }

                    if (GetCurrentConfig<ICustomInstrumentationConfig>().HiddenConfigMap != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ICustomInstrumentationConfig>().HiddenConfigMap)
                        {
                            configMap[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetConfigMap : {0} ", e.Message);
            }
            return configMap;
        }

        /// <summary>
        /// Merges only the hidden maps of five types, in the order agent, transaction rewriter,
        /// sequence dropper, background transaction, updater; later types win on shared keys.
        /// Custom instrumentation is not included.
        /// </summary>
        public Hashtable GetHiddenConfigMap()
        {
            Hashtable configMap = new Hashtable();
            try
            {
                // There is no null check on the config objects here. If one type has no handler,
                // the exception is logged and the types merged before it are returned.
                if (GetCurrentConfig<IAgentConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IAgentConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<ITransactionRewriterConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ITransactionRewriterConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<ISequenceDropperConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ISequenceDropperConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<IBackgroundTransactionConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IBackgroundTransactionConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<IUpdaterConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetHiddenConfigMap : {0} ", e.Message);
            }
            return configMap;
        }

        /// <summary>
        /// Builds the map to send: the updater's CustomAgentConfigMap first, then the server and
        /// hidden maps of the agent, transaction rewriter, sequence dropper, background transaction
        /// and updater configs. Because later writes win, a server or hidden value overrides the
        /// same key from CustomAgentConfigMap. AgentConfigMap and custom instrumentation are left
        /// out.
        /// </summary>
        public Hashtable GetConfigMapToSend()
        {
            Hashtable configMap = new Hashtable();
            try
            {
                // As in GetHiddenConfigMap, a missing handler makes the dereference throw, and the
                // map stops at the sources merged before it.
                if (GetCurrentConfig<IUpdaterConfig>().CustomAgentConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().CustomAgentConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }                
                if (GetCurrentConfig<IAgentConfig>().ServerConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IAgentConfig>().ServerConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<IAgentConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IAgentConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }

                if (GetCurrentConfig<ITransactionRewriterConfig>().ServerConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ITransactionRewriterConfig>().ServerConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<ITransactionRewriterConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ITransactionRewriterConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }

                if (GetCurrentConfig<ISequenceDropperConfig>().ServerConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ISequenceDropperConfig>().ServerConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<ISequenceDropperConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<ISequenceDropperConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }

                if (GetCurrentConfig<IBackgroundTransactionConfig>().ServerConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IBackgroundTransactionConfig>().ServerConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<IBackgroundTransactionConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IBackgroundTransactionConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }

                if (GetCurrentConfig<IUpdaterConfig>().ServerConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().ServerConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
                if (GetCurrentConfig<IUpdaterConfig>().HiddenConfigMap != null)
                {
                    foreach (KeyValuePair<string, object> kvp in GetCurrentConfig<IUpdaterConfig>().HiddenConfigMap)
                    {
                        configMap[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.GetAgentSpecificConfigMap : {0} ", e.Message);
            }
            return configMap;
        }

        /// <summary>
        /// Applies a server push. A null map is ignored and both flags stay unchanged. Otherwise
        /// the app flag is set, and the transaction flag is set only if the push carries
        /// transaction-specific config. Then every application handler gets the whole map and the
        /// sequence maps are rebuilt from it.
        /// </summary>
        public void UpdateConfigFromServer(Hashtable configMap)
        {
            try
            {
                if (configMap != null)
                {
                    SetAppSpecificConfigModified(true);
                    if (configMap.ContainsKey("transaction_specific_config"))
                        SetTransactionSpecificConfigModified(true);
                    UpdateConfiguration(configMap);
                    // Runs after the application update. It leaves the sequence maps as they were
                    // when the push has no ArrayList under "transaction_specific_config".
                    UpdateTransactionSpecificConfigFromServer(configMap);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while updating configuration. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Expects "transaction_specific_config" to hold an ArrayList of Hashtables. Each Hashtable
        /// has a "transactions" list of sequence names and a "config_info" map. Every listed name
        /// gets its own four fresh handlers, filled from that entry's config_info.
        /// </summary>
        private void UpdateTransactionSpecificConfigFromServer(Hashtable configMap)
        {
            try
            {
                var txnSpecificMapList = configMap["transaction_specific_config"] as ArrayList;
                if (txnSpecificMapList != null)
                {
                    // Each entry is nulled before Clear. During the rebuild,
                    // GetCurrentConfig(sequenceName) finds no map and returns the application
                    // config.
                    foreach (var key in txnSpecificConfigMap.Keys)
                    {
                        txnSpecificConfigMap[key] = null;
                    }
                    txnSpecificConfigMap.Clear();
                    foreach (Hashtable txnKeyVal in txnSpecificMapList)
                    {
                        // Null entries in the list are skipped.
                        if (txnKeyVal != null)
                        {
                            var sequenceList = txnKeyVal["transactions"] as ArrayList;
                            var configValMap = txnKeyVal["config_info"] as Hashtable;
                            // The loop assumes "transactions" is an ArrayList of strings. If it is
                            // missing, sequenceList is null and the foreach throws, and the outer
                            // catch abandons the remaining entries after the map has already been
                            // cleared.
                            foreach (string txn in sequenceList)
                            {

                                // A new map is built per name, so sequences listed together get
                                // separate handler instances filled from the same config_info.
                                ConcurrentDictionary<Type, object> txnSpecificConfigHandlerMap = new ConcurrentDictionary<Type, object>();
                                AddConfig<IAgentConfig>(txnSpecificConfigHandlerMap);
                                AddConfig<ITransactionRewriterConfig>(txnSpecificConfigHandlerMap);
                                AddConfig<ISequenceDropperConfig>(txnSpecificConfigHandlerMap);
                                AddConfig<IBackgroundTransactionConfig>(txnSpecificConfigHandlerMap);
                                UpdateConfiguration(configValMap, txnSpecificConfigHandlerMap);
                                // TryAdd keeps the first map for a name: if two entries both list
                                // "checkout", the first entry's config is kept and the second map
                                // is dropped.
                                txnSpecificConfigMap.TryAdd(txn, txnSpecificConfigHandlerMap);

                                AgentLogger.Instance.Log.DebugFormat("Updating key txn from server {0}", txn);
                            }
                            // Logged once per entry, with the running total of sequences built so
                            // far.
                            AgentLogger.Instance.Log.DebugFormat("Total key transactions: {0}", txnSpecificConfigMap.Count);
                        }
                    }

                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0} ", e.ToString());
            }
        }

        /// <summary>
        /// Replaces the sequence maps from a Hashtable keyed directly by sequence name, where each
        /// value is that sequence's config map. Unlike the server path, it runs whenever the map is
        /// non-null and does not touch the modified flags.
        /// </summary>
        public void UpdateTransactionSpecificConfigFromService(Hashtable configMap)
        {
            try
            {
                if (configMap != null)
                {
                    foreach (var key in txnSpecificConfigMap.Keys)
                    {
                        txnSpecificConfigMap[key] = null;
                    }
                    txnSpecificConfigMap.Clear();
                    // The foreach casts each key to string. A non-string key throws, and the catch
                    // leaves only the sequences built before it.
                    foreach (string kvp in configMap.Keys)
                    {
                        // A value that is not a Hashtable becomes null and is still passed to the
                        // handlers' UpdateConfiguration.
                        var dict = configMap[kvp] as Hashtable;
                        ConcurrentDictionary<Type, object> txnSpecificConfigHandlerMap = new ConcurrentDictionary<Type, object>();
                        AddConfig<IAgentConfig>(txnSpecificConfigHandlerMap);
                        AddConfig<ITransactionRewriterConfig>(txnSpecificConfigHandlerMap);
                        AddConfig<ISequenceDropperConfig>(txnSpecificConfigHandlerMap);
                        AddConfig<IBackgroundTransactionConfig>(txnSpecificConfigHandlerMap);
                        UpdateConfiguration(dict, txnSpecificConfigHandlerMap);
                        // TryAdd does not fail here, because the keys come from a Hashtable and
                        // each appears once.
                        txnSpecificConfigMap.TryAdd(kvp, txnSpecificConfigHandlerMap);

                        AgentLogger.Instance.Log.DebugFormat("Updating key txn from service {0}", kvp);
                    }
                    AgentLogger.Instance.Log.DebugFormat("Total key transactions: {0}", txnSpecificConfigMap.Count);
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0} ", e.ToString());
            }
        }

        /// <summary>
        /// Passes the same map to UpdateConfigFile on each application handler that implements
        /// IConfigUpdate. The first exception stops the loop and is logged with its full text.
        /// </summary>
        public void UpdateConfigFileFromServerConfig(Hashtable configMap)
        {
            try
            {
                foreach (Type key in appSpecificConfigMap.Keys)
                {
                    object riff = appSpecificConfigMap[key];
                    if (riff != null)
                    {
                        var configUpdate = riff as IConfigUpdate;

                        if (configUpdate != null)
                            configUpdate.UpdateConfigFile(configMap);
                    }
                }

            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat(e.ToString());
            }
        }

        /// <summary>
        /// Deletes T's file at the handler's path, then a file with the same name in the agent
        /// directory. For example, a handler path of D:\cfg\calterio.conf removes that file and
        /// then calterio.conf under the agent path. With no handler the path is empty, so neither
        /// check finds a file. The handler itself stays registered.
        /// </summary>
        public void RemoveConfigFile<T>() where T : class, IConfig
        {
            try
            {
                string fileName = GetConfigFile<T>();
                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);
                // Only the file name is kept, so the second delete targets the copy in the agent
                // directory wherever the first file was.
                fileName = Path.GetFileName(fileName);
                fileName = Path.Combine(AgentUtility.GetDotNetAgentPath(), fileName);
                if (System.IO.File.Exists(fileName))
                    System.IO.File.Delete(fileName);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at Deleting config file. {0}", e.Message);
            }
        }

        /// <summary>
        /// Registers handlers for seven fixed file names in the directory, using the agent path
        /// when the argument is null or empty. It also registers the updater config at its own path
        /// and custom instrumentation under the application path, then starts the debug timer.
        /// Registration comes first because StartDebugModeTimer reads the agent config.
        /// </summary>
        protected void Initialize(string configDir)
        {
            if (string.IsNullOrEmpty(configDir))
                configDir = AgentUtility.GetDotNetAgentPath();

            try
            {
                AddConfig<IAgentConfig>(Path.Combine(configDir, "calterio.conf"));
                AddConfig<ITransactionRewriterConfig>(Path.Combine(configDir, "transaction_merge_patterns.conf"));
                AddConfig<ISequenceDropperConfig>(Path.Combine(configDir, "transaction_drop_patterns.conf"));
                AddConfig<IBackgroundTransactionConfig>(Path.Combine(configDir, "background_transaction.conf"));
                AddConfig<IAppFilterSettingsConfig>(Path.Combine(configDir, "appfilter.conf"));
                AddConfig<IWindowsAppFilterConfig>(Path.Combine(configDir, "windows_appfilter.conf"));
                AddConfig<IStandaloneAppConfig>(Path.Combine(configDir, "standalone_appfilter.xml"));
                // The updater path comes from AgentUtility, not from configDir.
                AddConfig<IUpdaterConfig>(AgentUtility.GetUpdateConfigPath());
                // Kept in its own try, so a failure while building the application path still lets
                // the debug timer start.
                try
                {
                    AddConfig<ICustomInstrumentationConfig>(Path.Combine(AgentUtility.GetApplicationPath(), "custom_instrumentation.json"));
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Ex: {0} ", e.ToString());
                }
                StartDebugModeTimer();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception: {0} ", e.ToString());
            }
        }

        /// <summary>
        /// When debug mode is on, sets the deadline to now plus the configured interval in hours:
        /// an interval of 4 read at 10:00 UTC gives a deadline of 14:00 UTC. With debug mode off
        /// nothing changes. A null agent config throws to the caller.
        /// </summary>
        private void StartDebugModeTimer()
        {
            if(GetCurrentConfig<IAgentConfig>().DebugModeEnabled)
            {
                AgentLogger.Instance.Log.Debug("Starting debug mode..");
                debugModeInterval = GetCurrentConfig<IAgentConfig>().DebugModeInterval;
                // An interval of 0 puts the deadline at the current instant, so the next check can
                // find it already passed and switch debug mode off at once.
                nextDebugModeClearInterval = DateTime.UtcNow.AddHours(debugModeInterval);
                AgentLogger.Instance.Log.DebugFormat("Debug mode will be disabled in {0} hour(s)", debugModeInterval);
            }
        }

        /// <summary>
        /// With debug mode on, starts a timer if none is running and switches debug mode off once
        /// the deadline has passed. With it off, clears any pending deadline so that a later enable
        /// starts a fresh interval.
        /// </summary>
        private void CheckDebugModeTimer()
        {
            if(GetCurrentConfig<IAgentConfig>().DebugModeEnabled)
            {
                // Covers debug mode being turned on after startup, when Initialize found it off
                // and set no deadline.
                if(nextDebugModeClearInterval == DateTime.MinValue)
                {
                    StartDebugModeTimer();
                }
                // Checked right after a possible start, so a zero-hour interval can end debug mode
                // on the same refresh.
                if(nextDebugModeClearInterval < DateTime.UtcNow)
                {
                    ResetDebugModeConfig();
                }
            }
            else
            {
                ResetDebugModeInterval();
            }
        }

        /// <summary>
        /// Restores the "no timer" state that CheckDebugModeTimer tests for.
        /// </summary>
        private void ResetDebugModeInterval()
        {
            debugModeInterval = 0;
            nextDebugModeClearInterval = DateTime.MinValue;
        }

        /// <summary>
        /// Writes debug.mode.enabled=false into the agent config file and clears the timer. It
        /// changes the file only, not the handler's current config object. If the file does not
        /// exist, nothing is written and the deadline stays, so the check runs again on the next
        /// refresh while debug mode is still on.
        /// </summary>
        private void ResetDebugModeConfig()
        {
            try
            {
                string configFile = GetConfigFile<IAgentConfig>();
                if (File.Exists(configFile))
                {
                    var configMap = new Dictionary<string, object>();
                    configMap.Add("debug.mode.enabled", false);
                    UpdateConfigFile(configFile, configMap);
                    // Cleared only after the write succeeds. An exception from the writer leaves
                    // the deadline in place, and the next refresh tries again.
                    ResetDebugModeInterval();
                    AgentLogger.Instance.Log.Debug("Disabling debug mode..");
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while Resetting debug mode config. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// The first registration for a type wins, and later calls for the same type are ignored.
        /// If the handler constructor throws, the error is logged and the type stays unregistered,
        /// so its lookups return defaults.
        /// </summary>
        private void AddConfig<T>(String configFile) where T : class, IConfig
        {
            try
            {
                if (!appSpecificConfigMap.ContainsKey(typeof(T)))
                {
                    IConfigurationHandler<T> configurationHandler = new ConfigurationHandler<T>(configFile);
                    appSpecificConfigMap[typeof(T)] = configurationHandler;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception adding to ConfigurationManager for type {1} : {0} ", e.ToString(), typeof(T));
            }
        }

        /// <summary>
        /// Follows the same rule for a sequence's map, but the handler gets an empty file path, so
        /// its content comes only from the Hashtable passed to UpdateConfiguration afterwards.
        /// </summary>
        private void AddConfig<T>(ConcurrentDictionary<Type, object> txnSpecificConfigHandlerMap) where T : class, IConfig
        {
            try
            {
                if (!txnSpecificConfigHandlerMap.ContainsKey(typeof(T)))
                {
                    IConfigurationHandler<T> configurationHandler = new ConfigurationHandler<T>(string.Empty);
                    txnSpecificConfigHandlerMap[typeof(T)] = configurationHandler;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception adding to TxnSpecificConfigHandlerMap for type {1} : {0} ", e.ToString(), typeof(T));
            }
        }

        /// <summary>
        /// Hands the key/value pairs and the target path to PropertyFileWriter, which replaces
        /// those properties in the file. There is no exception handling here, so errors reach the
        /// caller.
        /// </summary>
        private void UpdateConfigFile(String configFile, Dictionary<String, Object> configMap)
        {
            var agentConfigFileWriter = new PropertyFileWriter(configMap, configFile);
            agentConfigFileWriter.ReplaceProperties(configFile, false);
        }
        
        /// <summary>
        /// Asks T's handler to record its modification time; with no handler registered it does
        /// nothing.
        /// </summary>
        private void SetLastModifiedTime<T>() where T : class, IConfig
        {
            object configHandlerObject = null;
            try
            {
                appSpecificConfigMap.TryGetValue(typeof(T), out configHandlerObject);
                if (configHandlerObject != null)
                {
                    var configHandler = configHandlerObject as IConfigurationHandler<T>;
                    if (configHandler != null)
                        configHandler.SetLastModifiedTime();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.SetLastModifiedTime : {0} ", e.Message);
            }
        }

        /// <summary>
        /// Moves each application handler that implements IConfigUpdate and has a path into the new
        /// directory, keeping its file name: C:\old\calterio.conf with D:\cfg becomes
        /// D:\cfg\calterio.conf. Handlers with an empty path are skipped.
        /// </summary>
        public void UpdateConfigDirPath(string configDir)
        {
            try
            {
                foreach (Type key in appSpecificConfigMap.Keys)
                {
                    var someConfig = appSpecificConfigMap[key];
                    var config = someConfig as IConfigUpdate;
                    if (config != null && !string.IsNullOrEmpty(config.ConfigFilePath))
                    {
                        string fileName = Path.GetFileName(config.ConfigFilePath);
                        string path = Path.Combine(configDir, fileName);
                        config.UpdateConfigFilePath(path);
                    }
                }
                // Updated only after every handler has moved. An exception partway through leaves
                // some handlers moved and ConfigDirPath at its old value.
                ConfigDirPath = configDir;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ConfigurationManager.UpdateConfiguration : {0} ", e.Message);
            }
        }
    }
}
