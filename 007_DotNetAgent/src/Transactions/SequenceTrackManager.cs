/*
 * Collects finished traces by name until a configured bucket size is reached, hands all of them
 * out when the agent communicates, and then empties itself. When the store first fills exactly,
 * one placeholder track with a null transaction is added under a fixed name, and later stores are
 * refused with a warning. Decisions to skip repeated traces go to a TraceDropper, whose history
 * survives Clear until its own reset interval runs out.
 */
using System;
using System.Collections.Generic;
using System.Web;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Transactions
{
    /// <summary>
    /// A container for sequence tracks.
    /// </summary>
    public class SequenceTrackManager:ISequenceTrackManager
    {
        private readonly Dictionary<string, ISequenceTrack> sequenceTracks = new Dictionary<string, ISequenceTrack>();

        /// <summary>
        /// Makes the full-store warning and the placeholder happen once per cycle; reset in Clear.
        /// </summary>
        private bool isTraceStoreLimitReached = false;

        private ITraceDropper traceDropper = null;

        public SequenceTrackManager(IAgentConfig agentConfig)
        {
            traceDropper = new TraceDropper(agentConfig);
        }

        /// <summary>
        /// Returns null when no track is stored under the name.
        /// </summary>
        public ISequenceTrack GetSequenceTrack(string sequenceName)
        {
            
            ISequenceTrack sequenceTrack = null;

            if (sequenceTracks.ContainsKey(sequenceName))
            {
                sequenceTrack = sequenceTracks[sequenceName];
            }

            return sequenceTrack;
        }

        public void StoreSequenceTrack(String seqName, ISequenceTrack seqTrack, IConfigurationManager configManager)
        {
            
            IAgentConfig config = configManager.GetCurrentConfig<IAgentConfig>();

            if (config == null || IsSequenceStoreFull(config))
                return;

            // With a bucket size of 100, the call that finds 100 entries adds the placeholder (101
            // entries) and returns above; later calls find 101 and end here. When duplicates are
            // allowed, the current count is appended to the key, so with 4 entries the name Home
            // is stored as Home4.
            if (sequenceTracks.Count > config.TransactionStoreBucketSize)
            {
                if (AgentLogger.Instance.Log.IsWarnEnabled)
                    AgentLogger.Instance.Log.WarnFormat("Sequence not created..! Sequence store capacity exceeded. {0}", sequenceTracks.Count.ToString());
            }
            else
                if (config.TransactionTraceDuplicate)
                    sequenceTracks[seqName + STCount] = seqTrack;
                else
                    sequenceTracks[seqName] = seqTrack;
        }

        private bool IsSequenceStoreFull(IAgentConfig config)
        {
            bool result = false;
            if (sequenceTracks.Count == config.TransactionStoreBucketSize)
            {
                if (!isTraceStoreLimitReached)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled)
                        AgentLogger.Instance.Log.WarnFormat("Sequence not created..! Sequence store capacity reached. {0}", sequenceTracks.Count.ToString());

                    isTraceStoreLimitReached = true;

                    string sequenceName = "0verf10w";
                    // The null transaction gives this track zero duration and no trace item, so
                    // only its details are sent.
                    ISequenceTrack dummySequenceTrack = new SequenceTrack(null, new TransactionDetails(sequenceName));
                    sequenceTracks[sequenceName] = dummySequenceTrack;
                }
                result = true;
            }
            return result;
        }

        public List<IProtocolWriter> GetSequenceTracesToSend()
        {
            List<IProtocolWriter> seqTracks = new List<IProtocolWriter>();
            // The new list holds its own references, so sequenceTracks.Clear does not empty it,
            // though each track's Clear still empties its details.
            foreach (ISequenceTrack seqTrack in sequenceTracks.Values)
            {
                seqTracks.Add(seqTrack);
            }
            return seqTracks;

        }

        public int STCount
        {
            get
            {
                return sequenceTracks.Count;
            }
        }

        #region IAgentCommunicator Members


        public List<IProtocolWriter> Communicate()
        {
            return GetSequenceTracesToSend();
        }

        public void Clear()
        {
            foreach(var track in sequenceTracks.Values)
            {
                track.Clear();
            }

            sequenceTracks.Clear();
            isTraceStoreLimitReached = false;
            // The dropper forgets its history only once its reset interval has passed, so
            // duplicate tracking outlives this cycle.
            traceDropper.Clear();
        }

        public bool CanCommunicate
        {
            get
            {
                return STCount > 0;
            }
        }

        #endregion

        #region ISequenceTrackManager Members

        public string Operation
        {
            get
            {
                return "trace";
            }
        }

        public bool CanDropTrace(ITransaction transaction, IConfigurationManager configManager, out double nextTraceCollectTimeInMins)
        {
            nextTraceCollectTimeInMins = 0;

            if (configManager.GetCurrentConfig<IAgentConfig>().EnableTraceDropping)
            {
                // Read before the check so the caller can report how long until the same trace may
                // be collected again.
                nextTraceCollectTimeInMins = traceDropper.NextSameTraceCollectTimeInMins;
                
                return traceDropper.CanDropTrace(transaction, configManager);
            }

            return false;
        }

        #endregion
    }
}
