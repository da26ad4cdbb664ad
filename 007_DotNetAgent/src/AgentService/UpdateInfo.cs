/*
 * Holds the agent's update state (version, status, scheduled time and exception text) and keeps it
 * in a key=value property file. The constructor loads the file through Initialize, the Set methods
 * change only the in-memory values, and Save writes all four values back over the file. Load and
 * save errors are logged rather than thrown. A failed load leaves any value assigned before the
 * error and the type defaults for the rest.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;

namespace DotNetAgent.AgentService
{
    public class UpdateInfo : IUpdateInfo
    {
        /// <summary>
        /// The path is kept so that Save writes to the same file Initialize read.
        /// </summary>
        string updaterInfoFile = string.Empty;
        public UpdateInfo(string updaterInfoFile)
        {
          
            Initialize(updaterInfoFile);
        }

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

        public DateTime ScheduledTime
        {
            get;
            set;
        }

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

        /// <summary>
        /// If the text cannot be parsed, the error is logged and the previous ScheduledTime stays.
        /// </summary>
        public void SetSchedule(string scheduledTime)
        {
            try
            {
                this.ScheduledTime = Convert.ToDateTime(scheduledTime);
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error setting schedule time :{0}",ex);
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
                Dictionary<string, object> updateCache = new Dictionary<string, object>()
            {
                {"update.version", this.UpdateVersion},
                {"update.status", this.UpdateStatus.ToString()},
                {"scheduledtime", this.ScheduledTime.ToString("yyyy/MM/dd HH:00")},
                {"exception.info", JSONAdaptor.JSONFormatter.Instance.ToJSON(this.ExceptionInfo?? string.Empty)}
            };

                StringBuilder strBuilder = new StringBuilder(100);
                foreach (var record in updateCache)
                {
                    strBuilder.AppendLine(String.Format("{0}={1}", record.Key, record.Value));
                }
                // This replaces the whole file, so every key must be written each time.
                File.WriteAllText(this.updaterInfoFile, strBuilder.ToString());
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception saving update.info {0}", ex);
            }
        }

        private void Initialize(string updaterInfoFile)
        {
            try
            {
                this.updaterInfoFile = updaterInfoFile;
                PropertyFileReader updateCache;
                // A missing file is not an error: an empty dictionary makes every lookup below
                // return its default.
                if (File.Exists(updaterInfoFile))
                {
                    updateCache = PropertyFileReader.ReadFromFile(updaterInfoFile);
                }
                else
                {
                    updateCache = new PropertyFileReader(new System.Collections.Specialized.StringDictionary());
                }
                this.UpdateVersion = updateCache.GetStringProperty("update.version", "2.1");
                this.UpdateStatus = updateCache.GetIntProperty("update.status",(int)AgentUpdateStatus .NOT_INITIATED );
                // The default "00:00" has no date part, so Convert.ToDateTime gives midnight of
                // the current day.
                string scheduledtime = updateCache.GetStringProperty("scheduledtime", "00:00");
                this.ScheduledTime = Convert.ToDateTime(scheduledtime);
                string exceptionInfo = updateCache.GetStringProperty("exception.info", string.Empty);
                this.ExceptionInfo = Convert.ToString(JSONAdaptor.JSONFormatter.Instance.ToObject(exceptionInfo));
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception loading update.info {0}",ex);
            }
        }
    }
}
