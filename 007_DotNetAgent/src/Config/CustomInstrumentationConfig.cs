/*
 * Holds a custom instrumentation map, loaded from a JSON file or copied from another config, and
 * turns later map updates into profiler calls. Updates that arrive as a Hashtable are compared
 * against the last applied map by a recursive comparison. Methods new to the map are JSON-encoded
 * and passed to the profiler for instrumentation, and methods gone from it are passed for removal.
 * The comparison baseline starts empty, so the first update reports every entry as added, and it
 * is replaced only when a comparison finds changes.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.Config
{
    public class CustomInstrumentationConfig : ICustomInstrumentationConfig, IConfig
    {
        private string configFile = string.Empty;
        /// <summary>
        /// Baseline for comparison: the last incoming map that produced changes. Initialize and the
        /// copy paths leave it untouched.
        /// </summary>
        private Hashtable _currentMap = new Hashtable();
        public CustomInstrumentationConfig(string configFile)
        {
            this.configFile = configFile;
            Initialize(configFile);
        }

        /// <summary>
        /// The cast to IConfig throws InvalidCastException if the argument does not also implement
        /// IConfig.
        /// </summary>
        public CustomInstrumentationConfig(ICustomInstrumentationConfig customInstrumentationConfig)
        {
            UpdateConfiguration((IConfig)customInstrumentationConfig);

        }

        public Hashtable CustomInstMap
        {
            get;                                                                                                                                                             
            private set;
        }

        public Dictionary<string, object> ServerConfigMap
        {
            get { return null; }
        }

        /// <summary>
        /// Built fresh on each read. It exposes the map under the same key that
        /// UpdateConfiguration(Hashtable) reads, so its output can be fed back into that method.
        /// </summary>
        public Dictionary<string, object> AgentConfigMap
        {
            get
            {
                Dictionary<String, Object> map = new Dictionary<string, object>();
                map["custom.instrumentation"] = this.CustomInstMap;
                return map;
            }
        }

        public Dictionary<string, object> HiddenConfigMap
        {
            get { return null; }
        }

        public bool IsInitialized
        {
            get;
            private set;
        }

        public string PrintConfig()
        {
            return string.Format("Custom Instrumentation Class count : {0}", CustomInstMap.Count.ToString());
        }

        public void UpdateConfiguration(Hashtable configMap)
        {
            if (configMap == null)
                return;
            try
            {

                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating Configuration for custom instrumentation config...!");
                if (configMap.ContainsKey("custom.instrumentation"))
                    CustomInstMap = configMap["custom.instrumentation"] as Hashtable;
                if (configMap.ContainsKey("custom.instrumentation"))
                {
                    Hashtable incomingMap = configMap["custom.instrumentation"] as Hashtable;
                    // A value under the key that is not a Hashtable ends the update here, with no
                    // comparison and no profiler call.
                    if (incomingMap == null)
                        return;
                    // CompareConfig fills both result maps. Additions reach the profiler before
                    // removals.
                    Hashtable addedMethodMap = new Hashtable();
                    Hashtable removedMethodMap = new Hashtable();
                    CompareConfig(_currentMap, incomingMap, addedMethodMap, removedMethodMap);
                    if (addedMethodMap.Count > 0)
                    {
                        string addedMethodMapStr = JSONAdaptor.JSONParser.SimpleJSON.JsonEncode(addedMethodMap);
                        ProfilerCallback.CallProfilerMethodCore(addedMethodMapStr);
                        AgentLogger.Instance.Log.DebugFormat("Applied new instrumentation for methods. : {0}", addedMethodMapStr);
                    }
                    if (removedMethodMap.Count > 0)
                    {
                        string removedMethodMapStr = JSONAdaptor.JSONParser.SimpleJSON.JsonEncode(removedMethodMap);
                        ProfilerCallback.CallUninstrumentCore(removedMethodMapStr);
                        AgentLogger.Instance.Log.DebugFormat("Removed instrumentation for methods. : {0}", removedMethodMapStr);
                    }

                    if (addedMethodMap.Count > 0 || removedMethodMap.Count > 0)
                    {
                        _currentMap = incomingMap;
                    }
                    else
                        AgentLogger.Instance.Log.Debug("No instrumentation changes detected....");
                }

            }
            catch (Exception ex)
            {
                // Any failure while comparing, encoding or calling the profiler, such as a
                // non-string key, is logged and swallowed. The baseline stays as it was, because
                // its assignment is the last step.
                AgentLogger.Instance.Log.Error(ex.ToString());
            }

        }

        public void UpdateConfiguration(IConfig config)
        {
            // Only configs that implement ICustomInstrumentationConfig are copied; any other
            // IConfig is ignored.
            ICustomInstrumentationConfig customInstrumentationConfig = config as ICustomInstrumentationConfig;
            if (customInstrumentationConfig != null)
            {
                this.CustomInstMap = new Hashtable(customInstrumentationConfig.CustomInstMap);
            }
        }

        public void UpdateConfiguration(string configFile)
        {
            Initialize(configFile);
        }

        private void Initialize(String configFile)
        {
            // The cast throws if the file yields something other than a Hashtable. A null result
            // becomes an empty map, and the stored map is a new top-level table.
            Hashtable configHashTable = (Hashtable)JSONAdaptor.JSONFormatter.Instance.ReadObjectFromFile(configFile);
            if (configHashTable == null)
                configHashTable = new Hashtable();
            this.CustomInstMap = new Hashtable(configHashTable);
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {

        }


        public void UpdateConfigFile(Hashtable configMap)
        {

        }

        /// <summary>
        /// Example: existing {A:{m1,m2}} and incoming {A:{m2,m3}, B:{x}}. A is in both, so the call
        /// recurses: m1 is missing from incoming and goes to removed, m2 is in both and adds
        /// nothing, and m3 is new and goes to added. The result is added {A:{m3}, B:{x}} and
        /// removed {A:{m1}}.
        /// </summary>
        private void CompareConfig(Hashtable existing, Hashtable incoming, Hashtable added, Hashtable removed)
        {
            string key;
            Hashtable existingMethodMap, incomingMethodMap;
            foreach (DictionaryEntry de in existing)
            {
                key = (string)de.Key;
                if (!incoming.ContainsKey(key))
                {
                    removed[key] = de.Value;
                }
                else
                {
                    existingMethodMap = de.Value as Hashtable;
                    // The call recurses only when both values are Hashtables. A key present on
                    // both sides with other values adds nothing to either result, even if the
                    // values differ.
                    if (existingMethodMap != null && ((incomingMethodMap = (incoming[key] as Hashtable)) != null))
                    {
                        Hashtable addedMethods = new Hashtable();
                        Hashtable removedMethods = new Hashtable();
                        CompareConfig(existingMethodMap, incomingMethodMap, addedMethods, removedMethods);
                        if (addedMethods.Count > 0)
                        {
                            // Nested results are merged under the parent key, so added and removed
                            // keep the same shape as the config.
                            if (!added.ContainsKey(key))
                                added[key] = new Hashtable();
                            MergeMaps(added[key] as Hashtable, addedMethods);
                        }
                        if (removedMethods.Count > 0)
                        {
                            if (!removed.ContainsKey(key))
                                removed[key] = new Hashtable();
                            MergeMaps(removed[key] as Hashtable, removedMethods);
                        }
                    }
                }
            }
            // Keys found only in incoming are added with their whole value, nested maps included.
            foreach (DictionaryEntry de in incoming)
            {
                String incomingKey = (String)de.Key;
                if (!existing.ContainsKey(incomingKey))
                {
                    added[incomingKey] = de.Value;
                    AgentLogger.Instance.Log.DebugFormat("Added {0} to map ", incomingKey.ToString());
                }
            }

        }
        /// <summary>
        /// Source entries overwrite any keys that target already holds.
        /// </summary>
        private void MergeMaps(Hashtable target, Hashtable source)
        {
            foreach (DictionaryEntry de in source)
            {
                target[de.Key] = de.Value;
            }
        }

        
    }
}
