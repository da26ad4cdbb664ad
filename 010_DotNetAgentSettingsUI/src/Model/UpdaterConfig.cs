/*
 * Loads auto update settings from the update config file found through AgentUtility. Any exception
 * while reading or parsing is logged as critical, and all three properties are reset to their
 * defaults: disabled, midnight and Sunday.
 */
using System;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using System.IO;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.SettingsUI.Model
{
    public class UpdaterConfig
    {
        public UpdaterConfig()
        {
            Initialize();
        }

        public bool EnableAutoUpdate { get; set; }
        public DateTime ScheduleTime { get; set; }
        public DayOfWeek ScheduledDayOfWeek { get; set; }
        protected void Initialize()
        {
            try
            {
                String updateConfigPath = AgentUtility.GetUpdateConfigPath();
                PropertyFileReader reader = null;
                if (File.Exists(updateConfigPath))
                {
                    reader = PropertyFileReader.ReadFromFile(updateConfigPath);
                }
                if (reader == null)
                {
                    reader = new PropertyFileReader(new System.Collections.Specialized.StringDictionary());
                }
                EnableAutoUpdate = reader.GetBooleanProperty("autoupgrade.enabled", false);
                String time = reader.GetStringProperty("scheduledtime", "00:00");
                // Convert.ToDateTime on a time-only string such as "00:00" gives that time on the
                // current date, parsed with the current culture.
                ScheduleTime = Convert.ToDateTime(time);
                String dayofWeek = reader.GetStringProperty("scheduleddayofweek", (DayOfWeek.Sunday).ToString());
                ScheduledDayOfWeek = DotNetAgent.BasicTypes.ConvertExtensions.ToDayOfWeek(dayofWeek);
            }
            catch(Exception e)
            {
                // All three values are reset here because the assignments above run in order, so
                // an exception partway through could otherwise leave earlier values from the file
                // next to later defaults.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing updater config : {0}", e.Message);
                this.EnableAutoUpdate = false;
                this.ScheduleTime = Convert.ToDateTime("00:00");
                this.ScheduledDayOfWeek = DayOfWeek.Sunday;
            }

        }
    }
}
