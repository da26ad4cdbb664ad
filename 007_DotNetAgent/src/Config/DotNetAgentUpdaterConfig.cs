/*
 * Holds the agent's automatic-update settings: whether auto-update is on, and the hour and weekday
 * it is scheduled for. The constructors fill it from a property file or by copying another updater
 * config. The UpdateConfiguration overloads later take either a server Hashtable or another
 * IConfig. The three values are then exposed as flat maps for reporting, with the time cut to the
 * hour. A schedule that fails to parse turns auto-update off, and some of those failures are
 * rethrown to the caller.
 */
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Config
{
    public class DotNetAgentUpdaterConfig : IUpdaterConfig, IConfig
    {

        public bool EnableAutoUpdate { get; private set; }
        public DateTime ScheduledTime { get; private set; }
        public DayOfWeek ScheduledDayOfWeek { get; private set; }

        #region IUpdaterConfig Members
        /// <summary>
        /// Holds the same two keys and formatting as AgentConfigMap, built fresh on every read;
        /// "HH:00" keeps only the hour, so 14:37 becomes "14:00".
        /// </summary>
        public Dictionary<string, object> CustomAgentConfigMap
        {
            get
            {
                var customMap = new Dictionary<string, object>();
                customMap ["scheduledtime"] = ScheduledTime.ToString("HH:00");
                customMap ["scheduleddayofweek"] = ScheduledDayOfWeek.ToString();
                return customMap;
            }
        }
        #endregion IUpdaterConfig Members

        public bool IsInitialized { get; private set; }

        #region IConfig Members

        public Dictionary<string, object> ServerConfigMap
        {
            get
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                // The flag is sent as a number: Convert.ToInt64 turns true into 1 and false into
                // 0.
                map["autoupgrade.enabled"] = Convert.ToInt64(EnableAutoUpdate);
                return map;
            }
        }

        public Dictionary<string, object> AgentConfigMap
        {
            get
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                map["scheduledtime"] = ScheduledTime.ToString("HH:00");
                map["scheduleddayofweek"] = ScheduledDayOfWeek.ToString();
                return map;
            }
        }

        public Dictionary<string, object> HiddenConfigMap
        {
            get
            {
                // There are no hidden settings; callers get null rather than an empty map.
                return null;
            }
        }

        #endregion

        public DotNetAgentUpdaterConfig()
        {
            // Reads from the path AgentUtility reports for the update config; Initialize falls
            // back to defaults when that file is absent.
            string configFilePath = AgentUtility.GetUpdateConfigPath();
            Initialize(configFilePath);
        }

        public DotNetAgentUpdaterConfig(string configFile)
        {
            Initialize(configFile);
        }

        public DotNetAgentUpdaterConfig(IConfig config)
        {
            // When config is not an IUpdaterConfig, the values keep their type defaults (false,
            // DateTime.MinValue and Sunday) and IsInitialized stays false.
            UpdateConfiguration(config);
        }

        public void UpdateConfiguration(Hashtable configMap)
        {
            Hashtable customConfigInfo = null;
            Hashtable agentSpecificInfo = null;

            if (configMap == null)
                return;

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("Updating Configuration for updater config...!");

            // Server maps may nest settings under "custom_config_info" and "agent_specific_info";
            // when either key is absent, the whole map is searched instead.
            if (configMap.ContainsKey("custom_config_info"))
                customConfigInfo = configMap["custom_config_info"] as Hashtable;
            else
                customConfigInfo = configMap;

            if (configMap.ContainsKey("agent_specific_info"))
                agentSpecificInfo = configMap["agent_specific_info"] as Hashtable;
            else
                agentSpecificInfo = configMap;

            // A nested entry that exists but is not a Hashtable makes the cast above yield null,
            // and the update ends with nothing changed.
            if (customConfigInfo == null || agentSpecificInfo == null)
                return;

            // When the server marks an update as available, the schedule keys are read from the
            // top-level map, and a weekday alone is enough to switch auto-update on.
            if (configMap.ContainsKey("agent_update_available"))
            {
                if (configMap.ContainsKey("scheduleddayofweek"))
                {
                    EnableAutoUpdate = true;

                    try
                    {
                        ScheduledDayOfWeek = configMap["scheduleddayofweek"].ToDayOfWeek();
                    }
                    catch (Exception ex)
                    {
                        // A bad weekday here is only logged, so auto-update stays enabled with the
                        // previous weekday.
                        AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing day of week: {0}", ex);
                    }
                }

                if (configMap.ContainsKey("scheduledtime"))
                {
                    try
                    {
                        // The presence check and the value both use the top-level map, as for the
                        // weekday above.
                        ScheduledTime = Convert.ToDateTime(configMap["scheduledtime"]);
                    }
                    catch (Exception ex)
                    {
                        // The flag is cleared before rethrowing, so a bad time disables
                        // auto-update even when the weekday step above has just enabled it.
                        AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing autoupdate schedule: {0}", ex.Message);
                        EnableAutoUpdate = false;
                        throw;
                    }
                }
            }
            else
            {
                // Without the update marker, the flag comes only from the custom settings and the
                // schedule only from the agent-specific settings.
                if (customConfigInfo.ContainsKey("autoupgrade.enabled"))
                    EnableAutoUpdate = Convert.ToBoolean(customConfigInfo["autoupgrade.enabled"]);

                if (agentSpecificInfo.ContainsKey("scheduledtime"))
                {
                    try
                    {
                        ScheduledTime = Convert.ToDateTime(agentSpecificInfo["scheduledtime"]);
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing autoupdate schedule: {0}", ex.Message);
                        EnableAutoUpdate = false;
                        throw;
                    }
                }

                if (agentSpecificInfo.ContainsKey("scheduleddayofweek"))
                {
                    try
                    {
                        ScheduledDayOfWeek = agentSpecificInfo["scheduleddayofweek"].ToDayOfWeek();
                    }
                    catch (Exception ex)
                    {
                        // Unlike a bad time, a bad weekday here is rethrown without clearing the
                        // flag.
                        AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing day of week: {0}", ex);
                        throw;
                    }
                }
            }

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat(PrintConfig());
        }

        public void UpdateConfiguration(IConfig agentConfig)
        {
            // Settings are copied and IsInitialized is set only when agentConfig is an
            // IUpdaterConfig; any other config leaves the values unchanged, but they are still
            // logged.
            IUpdaterConfig updaterConfig = agentConfig as IUpdaterConfig;
            if (updaterConfig != null)
            {
                EnableAutoUpdate = updaterConfig.EnableAutoUpdate;
                ScheduledTime = updaterConfig.ScheduledTime;
                ScheduledDayOfWeek = updaterConfig.ScheduledDayOfWeek;
                IsInitialized = true;
            }

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("changing updater config : {0}", PrintConfig());
        }

        public void UpdateConfiguration(string configFile)
        {
        }

        public string PrintConfig()
        {
            return string.Format("Auto update : ({0}); Scheduled Time : {1}; ScheduledDayOfWeek : {2}", EnableAutoUpdate, ScheduledTime, ScheduledDayOfWeek);
        }

        private void Initialize(string configFile)
        {
            PropertyFileReader propReader = null;

            // IsInitialized becomes true only when the file exists and is read; otherwise an empty
            // dictionary is used, so every lookup below returns its default.
            if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
            {
                propReader = PropertyFileReader.ReadFromFile(configFile);
                IsInitialized = true;
            }

            if (propReader == null)
            {
                propReader = new PropertyFileReader(new System.Collections.Specialized.StringDictionary());
            }

            try
            {
                EnableAutoUpdate = propReader.GetBooleanProperty("autoupgrade.enabled", false);

                string strScheduledTime = propReader.GetStringProperty("scheduledtime", "00:00");

                DateTime scheduledTime;

                // The result of TryParse is ignored: an unparsable time leaves scheduledTime as
                // DateTime.MinValue, while the default "00:00" parses to midnight of the current
                // day.
                DateTime.TryParse(strScheduledTime, out scheduledTime);

                ScheduledTime = scheduledTime;

                string day = propReader.GetStringProperty("scheduleddayofweek", DayOfWeek.Sunday.ToString());

                ScheduledDayOfWeek = day.ToDayOfWeek();
            }
            catch (Exception ex)
            {
                // Any failure turns auto-update off; values assigned before the failure, such as
                // the time, are kept.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception parsing autoupdate schedule: {0}", ex.Message);
                EnableAutoUpdate = false;
            }
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
        }
    }

}
