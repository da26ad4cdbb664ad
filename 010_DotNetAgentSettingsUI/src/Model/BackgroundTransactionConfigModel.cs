/*
 * Loads background transaction tracking and trace settings from a property file once, in the
 * constructor. A missing file gives an empty reader, so each value takes the default passed with
 * its key. Exceptions from reading the file are not caught here and escape the constructor.
 */
using System;
using DotNetAgent.BasicTypes;
using System.IO;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.SettingsUI.Model
{
    public class BackgroundTransactionConfigModel
    {
        /* Background Transaction Tracking and Trace setting*/
        public BackgroundTransactionConfigModel(String configFile)
        {
            Initialize(configFile);
        }
        public Boolean IsTrackingEnabled { get; set; }
        public Boolean IsTraceEnabled { get; set; }
        public Single TraceThreshold { get; set; }
        public Int32 TrackingRequestInterval { get; set; }
        public Boolean EnableWebServices { get; set; }
        private void Initialize(String configfile)
        {
            PropertyFileReader reader = null;
            if (File.Exists(configfile))
            {
                reader = PropertyFileReader.ReadFromFile(configfile);
            }
            if (reader == null)
            {
                reader = new PropertyFileReader(new System.Collections.Specialized.StringDictionary());
            }

            IsTraceEnabled = reader.GetBooleanProperty("bgtransaction.trace.enabled", true);
            IsTrackingEnabled = reader.GetBooleanProperty("bgtransaction.tracking.enabled", true);
            // Defaults to a threshold of 2 and a request interval of 1 when the keys are absent.
            TraceThreshold = reader.GetFloatProperty("bgtransaction.trace.threshold", 2f);
            TrackingRequestInterval = reader.GetIntProperty("bgtransaction.tracking.request.interval", 1);
            EnableWebServices = reader.GetBooleanProperty("bgtransaction.enable.web.services", false);
        }
    }
}
