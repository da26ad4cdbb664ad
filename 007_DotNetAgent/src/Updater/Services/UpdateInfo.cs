/*
 * Keeps the updater's local state (version, numeric status, scheduled time and exception text) in
 * a key=value property file. The constructor loads it and falls back to defaults when the file is
 * missing. The setters change only memory. Save rewrites the whole file, carrying over the
 * source.iis and send.config flags found in the existing copy.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using JSONAdaptor;

namespace DotNetAgent.Updater.Services
{
    public class UpdateInfo : IUpdateInfo
    {
        private string updaterInfoFile = string.Empty;
        public UpdateInfo(string updaterInfoFile)
        {
            Initialize(updaterInfoFile);
        }

        #region IUpdateInfo Members

        public string UpdateVersion
        {
            get;
            set;
        }

        public int UpdateStatus
        {
            get;
            set;
        }

        public DateTime ScheduledTime { get; set; }

        public string ExceptionInfo
        {
            get;
            set;
        }

        public void SetStatus(int status)
        {
            this.UpdateStatus = status;
        }

        public void SetVersion(string version)
        {
            this.UpdateVersion = version;
        }

        public void SetSchedule(DateTime scheduledTime)
        {
            this.ScheduledTime = scheduledTime;
        }

        public void SetSchedule(string scheduledTime)
        {
            try
            {
                ScheduledTime = Convert.ToDateTime(scheduledTime);
            }catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error setting schedule time :{0}", ex);
            }
        }

        public void SetExceptionInfo(string exceptionInfo)
        {
            this.ExceptionInfo = exceptionInfo;
        }

        public void Save()
        {
            try
            {
                // The scheduled time is written only to the hour, so 14:37 is saved as 14:00. The
                // exception text is JSON-encoded, which Initialize reverses with ToObject.
                var configItems = new Dictionary<string, object>()
                {
                    {"update.version",                  this.UpdateVersion},
                    {"update.status",                   this.UpdateStatus.ToString()},
                    {"scheduledtime",                   this.ScheduledTime.ToString("yyyy/MM/dd HH:00")},
                    {"exception.info",                  JSONFormatter.Instance.ToJSON((this.ExceptionInfo ?? String.Empty))}
                };

                var sourceIis = false;
                var sendConfig = false;

                // The two flags are reread from the current file before it is overwritten. If
                // reading fails they are left out, and when present they are written as True or
                // False.
                try {
                    var pfr = PropertyFileReader.ReadFromFile(this.updaterInfoFile);
                    if (pfr != null) {
                        sourceIis = pfr.GetBooleanProperty("source.iis", false);
                        sendConfig = pfr.GetBooleanProperty("send.config", false);

                        configItems.Add("source.iis", sourceIis);
                        configItems.Add("send.config", sendConfig);
                    }
                }catch {                    
                }

                var sb = new StringBuilder(100);
                foreach (var kvPair in configItems)
                {
                    sb.AppendLine(string.Format("{0}={1}", kvPair.Key, kvPair.Value));
                }

                // The file is replaced in full with one key=value line per entry, so keys other
                // than the ones collected above do not survive a save.
                File.WriteAllText(this.updaterInfoFile, sb.ToString());
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception saving update.info {0}", ex);
            }
        }      

        #endregion

        private void Initialize(string updaterInfoFile)
        {
            try
            {
                this.updaterInfoFile = updaterInfoFile;
                PropertyFileReader pfr = null;
                if (File.Exists(updaterInfoFile))
                    pfr = PropertyFileReader.ReadFromFile(updaterInfoFile);
                else
                    pfr = new PropertyFileReader(new StringDictionary());
                // Defaults apply per key: version 7.3, status 0, and a scheduled time of 00:00,
                // which Convert.ToDateTime reads as midnight of the current day. If any step
                // throws, the properties not yet assigned keep their type defaults.
                this.UpdateVersion = pfr.GetStringProperty("update.version", "7.3");
                this.UpdateStatus = pfr.GetIntProperty("update.status", 0);
                string scheduled_time = pfr.GetStringProperty("scheduledtime", "00:00");
                this.ScheduledTime = Convert.ToDateTime(scheduled_time);
                var base_64_str = pfr.GetStringProperty("exception.info", String.Empty);
                this.ExceptionInfo = Convert.ToString(JSONFormatter.Instance.ToObject(base_64_str));
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception loading update.info {0}", ex);
            }
        }
    }
}
