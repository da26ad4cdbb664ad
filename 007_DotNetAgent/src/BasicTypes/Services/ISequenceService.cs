namespace DotNetAgent.BasicTypes.Services
{
    using DotNetAgent.BasicTypes.Sequences;
    using DotNetAgent.BasicTypes.Config;

    /// <summary>
    /// Interface for the development of different types of Sequence monitoring services
    /// Eg: ScheduledSequenceTraceService and ThreshholdTraceService
    /// Used by SequenceManager
    /// </summary>
    public interface ISequenceService : IService
    {
        /// <summary>
        /// Store the given Sequence to be monitored by this service.
        /// This call is typically made by the SequenceFactory and the
        /// call is a non-blocking call.
        /// These services are responsible for collecting performance data from 
        /// the given sequence and storing it off for transmission to the server.
        /// 
        /// Its also the responsibility of these services to start monitoring
        /// the sequence from the time of the call, and to mark the sequence as complete when done.
        /// For ex: when the actual response has been sent to the client.
        /// 
        /// The SequenceFactory (the client) may invoke the Vaidation/normalization of 
        /// the URI on a different thread, subsequently. 
        /// </summary>
        void AddSequenceToMonitor(ISequence sequence);
    }
}
