/*
 * Keeps an agent instance's identity and monitoring state in memory and mirrors it to a key=value
 * text file. SaveAgentInfo writes the file, UpdateAgentInstanceInfo reloads the properties from
 * it, and RemoveInstanceInfo deletes it and clears the id. IsValid and IsLicenseExpired read the
 * file directly. A failed save is logged and leaves the values in memory only.
 */
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.IO;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// This class represents the structure of the file calterio.net.info and exposes the instance id to the calling classes.
    /// </summary>
    public class AgentInstanceInfo : DotNetAgent.BasicTypes.IAgentInstanceInfo, ICloneable
    {
        readonly string fileName;
        /// <summary>
        /// New instances start managed with MonitorStatus 0; nothing is written until SaveAgentInfo
        /// is called.
        /// </summary>
        public AgentInstanceInfo(string instanceId, string fileName)
        {
            InstanceId = instanceId;
            this.fileName = fileName;
            
            IsInstanceManaged = true;
        }

        public void SaveAgentInfo()
        {
            try
            {
                // StreamWriter replaces any existing file, so each save rewrites all four keys.
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    writer.WriteLine("{0}={1}", "instance_id", InstanceId);
                    writer.WriteLine("{0}={1}", "instancemanaged", IsInstanceManaged.ToString());
                    writer.WriteLine("{0}={1}", "monitor.status", MonitorStatus.ToString());
                    // This same statement sets LastModifiedTime to the current local time, so the
                    // file and memory hold the same value, written in the current culture's format
                    // that Convert.ToDateTime reads back.
                    writer.WriteLine("{0}={1}", "last.modified.time", LastModifiedTime = DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                if (WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.IsFatalEnabled)
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Exception while saving instance id. {0} - {1}. InstanceId is maintained only in memory.", ex.Message, ex.GetType().ToString());
            }
        }

        /// <summary>
        /// Only checks that the file exists, not that its contents parse.
        /// </summary>
        public bool IsAgentInfoAvailable
        {
            get
            {
                return File.Exists(fileName);
            }
        }
      
        public bool IsInstanceManaged { get; set; }       

        public int MonitorStatus { get; set; }

        public string InstanceId { get; set; }

        public DateTime LastModifiedTime { get; private set; }

        public bool UpdateAgentInstanceInfo()
        {
            bool isUpdated = false;
            if (IsAgentInfoAvailable)
            {
                // Defaults apply to each missing key: an empty id, managed true and status 0.
                PropertyFileReader fileReader = PropertyFileReader.ReadFromFile(fileName);
                InstanceId = fileReader.GetStringProperty("instance_id", "");
                IsInstanceManaged = fileReader.GetBooleanProperty("instancemanaged", true);
                MonitorStatus = fileReader.GetIntProperty("monitor.status", 0);

                try
                {
                    // A missing time becomes now; an unparsable one is logged and also replaced by
                    // now.
                    LastModifiedTime = Convert.ToDateTime(fileReader.GetStringProperty("last.modified.time", DateTime.Now.ToString()));
                }
                catch (Exception ex)
                {
                    if (WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.IsFatalEnabled)
                        WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.CriticalErrorFormat("Exception while saving reading last modified time. {0} - {1}..", ex.Message, ex.GetType().ToString());
                    LastModifiedTime = DateTime.Now;
                }
                
                isUpdated = true;
            }
            return isUpdated;
        }

        public void RemoveInstanceInfo()
        {
            // An empty path skips the delete but still clears the id and marks the instance
            // unmanaged in memory.
            if (!string.IsNullOrEmpty(fileName))
                if (File.Exists(fileName))
                    File.Delete(fileName);

            InstanceId = string.Empty;
            IsInstanceManaged = false;
        }

        /// <summary>
        /// Only InstanceId, the file path and IsInstanceManaged are copied; the clone has
        /// MonitorStatus 0 and a default LastModifiedTime.
        /// </summary>
        public object Clone()
        {
            AgentInstanceInfo info = new AgentInstanceInfo(InstanceId, fileName);
            info.IsInstanceManaged = IsInstanceManaged;
            return info;
        }

        /// <summary>
        /// Needs both the file and a non-empty in-memory id; after RemoveInstanceInfo this is
        /// false.
        /// </summary>
        public bool IsValid()
        {
            return IsAgentInfoAvailable && !string.IsNullOrEmpty(InstanceId);
        }

        /// <summary>
        /// Expiry applies only to an unmanaged instance: 360 hours is 15 days, so a file saved 16
        /// days ago gives 384 hours and returns true. A missing file, a managed instance, or a
        /// missing or unparsable time (counted as now) returns false.
        /// </summary>
        public bool IsLicenseExpired()
        {
            if (File.Exists(fileName))
            {
                PropertyFileReader fileReader = PropertyFileReader.ReadFromFile(fileName);
                bool isManaged = fileReader.GetBooleanProperty("instancemanaged", true);
                if (!isManaged)
                {
                    string lastModifiedTime = fileReader.GetStringProperty("last.modified.time", DateTime.Now.ToString());
                    DateTime dtLastModifiedTime = DateTime.Now;
                    try
                    {
                        dtLastModifiedTime = Convert.ToDateTime(lastModifiedTime);
                    }
                    catch (Exception)
                    {
                        dtLastModifiedTime = DateTime.Now;
                    }

                    TimeSpan timeSpan = DateTime.Now - dtLastModifiedTime;
                    return timeSpan.TotalHours >= 360;
                }
            }

            return false;
        }
    }
}
