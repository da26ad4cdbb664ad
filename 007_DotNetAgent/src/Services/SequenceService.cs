/*
 * Keeps weak references to the sequences handed to it and prunes collected ones as the queue
 * grows. The service registers itself with the agent on construction, and its Start and Stop calls
 * only log. Pruning runs under a lock on the queue, and the threshold is reset to double the
 * surviving count, which spreads the pruning work across additions.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Services;

using Thread = System.Threading.Thread;
using Timer = System.Threading.Timer;

using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Services
{
    public class SequenceService : ISequenceService
    {
        private readonly IAgent dotNetAgent;
        /// <summary>
        /// Held weakly so queued sequences can still be collected; entries whose sequences have
        /// been collected are dropped as new ones are added.
        /// </summary>
        private Queue<WeakReference> sequenceCollector = new Queue<WeakReference>();
        /// <summary>
        /// Starts at zero, so the first added sequence triggers a prune.
        /// </summary>
        private int pruneThreshold;

        public SequenceService(IAgent agent)
        {
            // Times the constructor, including the AddService call, for the debug log.
            DateTime start = DateTime.Now;

            dotNetAgent = agent;

            dotNetAgent.AddService(this);
            DateTime end = DateTime.Now;
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("Time taken in SequenceService ctor {0}",
                    (end - start).TotalMilliseconds);
        }

        public int Count { get; set; }
        public bool IsAlive { get; set; }

        public void Start(object agent)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("SequenceService started");
        }

        public void Stop(object agent)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("SequenceService stopped");
        }

        public void AddSequenceToMonitor(ISequence sequence)
        {
            lock (sequenceCollector)
            {
                sequenceCollector.Enqueue(new WeakReference(sequence));
                if (sequenceCollector.Count > pruneThreshold)
                {
                    // The count is captured first so each entry is examined once; survivors are
                    // re-enqueued behind the rest and keep their order.
                    int pending = sequenceCollector.Count;
                    for (int i = 0; i < pending; i++)
                    {
                        WeakReference reference = sequenceCollector.Dequeue();
                        if (reference.IsAlive)
                            sequenceCollector.Enqueue(reference);
                    }
                    // Example: five entries with two collected leave three, so the next prune
                    // waits until the queue passes six; if none survive, the threshold returns to
                    // zero.
                    pruneThreshold = sequenceCollector.Count * 2;
                }
            }
        }
    }
}
