/*
 * Reads service startup options from a property file. A missing file yields an empty reader, so
 * auto start and multi monitor default to true and IIS reset to false.
 */
using System;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using System.IO;

namespace DotNetAgent.SettingsUI.Model
{
    public class ServiceConfigModel : IServiceConfig
    {
        public Boolean CanServiceAutoStart { get; set; }
        public Boolean IsMultiMonitorSupported { get; set; }
        public Boolean IISReset { get; set; }
        public ServiceConfigModel(string svcConfigFile)
        {
            Initialize(svcConfigFile);
        }

        /// <summary>
        /// Public, so a caller can run it again with another path to reload all three values.
        /// </summary>
        public void Initialize(string svcConfigFile)
        {
            PropertyFileReader reader = null;
            if (File.Exists(svcConfigFile))
            {
                reader = PropertyFileReader.ReadFromFile(svcConfigFile);
            }
            if (reader == null)
            {
                reader = new PropertyFileReader(new System.Collections.Specialized.StringDictionary());
            }
            CanServiceAutoStart = reader.GetBooleanProperty("startservice", true);
            IsMultiMonitorSupported = reader.GetBooleanProperty("multimonitor", true);
            IISReset = reader.GetBooleanProperty("iisreset",false);
        }


        
    }
}
