namespace DotNetAgent.Sequences
{
    using System.Collections.Generic;
    using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Managers;
    using DotNetAgent.BasicTypes.Trackers;
    using DotNetAgent.BasicTypes.Protocol;
    using DotNetAgent.BasicTypes.Sequences;
    using DotNetAgent.BasicTypes.Config;
    using WelreRel.DotNetAgent.Logging;

    /// <summary>
    /// Holds list of completed Sequence Tracks
    /// </summary>
    public class SequenceTrackManager : ISequenceTrackManager, IAgentCommunicator
    {
        /// <summary>
        /// SequenceTracks completed since last upload.
        /// </summary>
        private readonly Dictionary<string, ISequenceTrack> sequenceTracks = new Dictionary<string, ISequenceTrack>();
        private bool isTraceStoreLimitReached = false;

        private ITraceDropper traceDropper = null;

        /// <summary>
        /// Constructor for sequence track manager
        /// </summary>
        public SequenceTrackManager(IAgentConfig agentConfig)
        {
            this.traceDropper = new TraceDropper(agentConfig);
        }
        /// <summary>
        /// Method to Get the exact matching Sequence for the specified sequence name
        /// </summary>
        public ISequenceTrack GetSequenceTrack(string sequenceName)
        {

            ISequenceTrack requiredSequenceTrack = null;
            if (sequenceTracks.ContainsKey(sequenceName))
            {
                requiredSequenceTrack = sequenceTracks[sequenceName];
            }
            return requiredSequenceTrack;
        }

        /// <summary>
        /// Method to store the sequence track in the manager
        /// </summary>
        public void StoreSequenceTrack(string seqName, ISequenceTrack seqTrack, IConfigurationManager configManager)
        {
            IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
            // A full store returns before the bucket-size check, and that call adds the overflow
            // marker entry the first time capacity is reached.
            if (agentConfig == null || IsSequenceStoreFull(agentConfig)) return;

            // The count only goes past the bucket size through the extra overflow entry, so this
            // warning fires for calls made after the store is full.
            if (sequenceTracks.Count > agentConfig.TransactionStoreBucketSize)
            {
                if (AgentLogger.Instance.Log.IsWarnEnabled)
                    AgentLogger.Instance.Log.WarnFormat("Sequence not created..! Sequence store capacity exceeded. {0}", sequenceTracks.Count.ToString());
                return;
            }

            // With duplicates allowed, the current count is added to the name so repeats get
            // separate keys. For example, "/a" stored as the 4th entry becomes "/a3". Otherwise a
            // later trace with the same name replaces the earlier one.
            if (agentConfig.TransactionTraceDuplicate)
                sequenceTracks[seqName + STCount.ToString()] = seqTrack;
            else
                sequenceTracks[seqName] = seqTrack;
        }

        private bool IsSequenceStoreFull(IAgentConfig config)
        {
            bool isCapacityReached = false;
            // Equality is checked, not at-least, so the marker is added only at the exact moment
            // the count reaches the bucket size.
            if (sequenceTracks.Count == config.TransactionStoreBucketSize)
            {
                // The flag makes the warning and the marker happen once per upload cycle, and
                // Clear resets it.
                if (!this.isTraceStoreLimitReached)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled)
                        AgentLogger.Instance.Log.WarnFormat("Sequence not created..! Sequence store capacity reached. {0}", sequenceTracks.Count.ToString());

                    this.isTraceStoreLimitReached = true;

                    string transactionName = "0verf10w";
                    // The marker is a trace with no tracker, keyed by its own name, so it lets the
                    // server tell that traces were left out. It also raises the count to one above
                    // the bucket size.
                    ISequenceTrack seqTrack = new SequenceTrack(null, new TransactionDetails(transactionName));
                    sequenceTracks[transactionName] = seqTrack;
                }

                isCapacityReached = true;
            }

            return isCapacityReached;
        }

        /// <summary>
        /// Method to get all the Sequences stored in the manager to send to the server
        /// </summary>
        public List<IProtocolWriter> GetSequenceTracesToSend()
        {
            List<IProtocolWriter> protocolWriters = new List<IProtocolWriter>();
            foreach (ISequenceTrack seqTrack in this.sequenceTracks.Values)
            {
                protocolWriters.Add(seqTrack);
            }
            return protocolWriters;
        }

        /// <summary>
        /// Getter for Sequence Tracks count
        /// </summary>
        public int STCount
        {
            get { return this.sequenceTracks.Count; }
        }
        
        /// <summary>
        /// Method from IAgentCommunicator interface which returns the Sequences Tracks stored
        /// </summary>
        public List<IProtocolWriter> Communicate()
        {
            return this.GetSequenceTracesToSend();
        }

        /// <summary>
        /// Method to clear all the SequenceTracks stored
        /// </summary>
        public void Clear()
        {
            // Each trace is cleared before the dictionary is emptied. The dropper is then asked to
            // clear, which only happens when its own interval has run out.
            foreach(ISequenceTrack sq in this.sequenceTracks.Values)
            {
                sq.Clear();
            }
            this.sequenceTracks.Clear();
            this.isTraceStoreLimitReached = false;

            this.traceDropper.Clear();
        }

        /// <summary>
        /// Getter for property which identifies whether any Sequence is stored to be communicated
        /// </summary>
        public bool CanCommunicate
        {
            get { return STCount > 0; }
        }

        /// <summary>
        /// Getter for Operation property which represents the operation type for communication 
        /// to the server
        /// </summary>
        public string Operation
        {
            get { return "trace"; }
        }

        /// <summary>
        /// Checks whether it's about to report duplicate trace data 
        /// </summary>
        public bool CanDropTrace(IRootTracker rootTracker, IConfigurationManager configManager, out double nextTraceCollectTimeInMins)
        {
            // The out value stays 0 when dropping is off, so callers always receive a defined
            // value.
            nextTraceCollectTimeInMins = 0;
            if (configManager.GetCurrentConfig<IAgentConfig>().EnableTraceDropping)
            {
                // This is read before CanDropTrace so it reports the time left in the current
                // window.
                nextTraceCollectTimeInMins = this.traceDropper.NextSameTraceCollectTimeInMins;
                return this.traceDropper.CanDropTrace(rootTracker, configManager);
            }

            return false;
        }
    }
}
