/*
 * Copies sequence tracking settings out of a DotNetAgentConfig into editable properties. With a
 * null configuration, every property keeps its type default (false or 0).
 */
using System.Linq;
using DotNetAgent.Config;
using DotNetAgent.BasicTypes.Config;


namespace DotNetAgent.SettingsUI.Model
{
    public class SequenceTrackConfigModel :SubConfigModel,ISequenceTrackConfig
    {
        public SequenceTrackConfigModel(DotNetAgentConfig config) : base(config) { Initialize(); }
         /// <summary>
        /// Initialize the model from the agent configuration.
        /// </summary>
        protected override void Initialize()
        {
            if (configModel != null)
            {
                IsSTEnabled = configModel.IsSTEnabled;
                // Both values are divided by 1000 as floats, so a stored 3000 becomes 3.0 and 250
                // becomes 0.25.
                STT = configModel.STT / 1000f;
                TrackMetricInterval = configModel.TrackMetricInterval / 1000f;
                ComponentTraceThreshold = configModel.ComponentTraceThreshold;
                CPUTimeThreshold = configModel.CPUTimeThreshold;
                CPUTimeCaptureEnabled = configModel.CPUTimeCaptureEnabled;
            }

        }

        public bool IsSTEnabled { get; set; }
       
        public float STT { get; set; }
       
        public float TrackMetricInterval { get; set; }
      
        public long ComponentTraceThreshold { get; set; }
        public long CPUTimeThreshold { get; set; }

        public bool CPUTimeCaptureEnabled { get; set; }
        /// <summary>
        /// TransactionTraceDuplicate is not set by Initialize and stays false unless assigned
        /// later.
        /// </summary>
        public bool TransactionTraceDuplicate { get; set; }
    }
}
