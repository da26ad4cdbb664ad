namespace DotNetAgent.BasicTypes.Sequences
{
    using DotNetAgent.BasicTypes.Trackers;
    using DotNetAgent.BasicTypes.Exceptions;
    using System;
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.AdditionalData;

    /// <summary>
    /// Represents a Sequence of tracked operations
    /// </summary>
    public interface ISequence
    {
        /// <summary>
        /// Get the current Tracker
        /// </summary>
        ITracker CurrentTracker { get; }

        /// <summary>
        /// Get the currently being monitored root tracker or first ITracker being called on this sequence. 
        /// </summary>
        IRootTracker RootTracker { get; }

        /// <summary>
        /// Gets the tracker on which the Sequence was initialized.
        /// This tracker will be non-null only if 
        ///     StartSequence() was explicitly called to start the sequence.
        /// </summary>
        ITracker TrackerAtStart { get; }

        /// <summary>
        /// Started time of this seq
        /// </summary>
        DateTime RequestBeginTime { get; }

        /// <summary>
        /// Sets the SequenceStartTime
        /// </summary>
        void SetRequestBeginTime(DateTime requestBeginTime);

        /// <summary>
        /// Get true if this sequence has finished. 
        /// </summary>
        bool Finished { get; }

        /// <summary>
        /// Release a sequence which was previously acquired with the AcquireSequence()
        /// The sequence will not actually release unless all other calles to AcquireSequence
        /// are balanced with calls to ReleaseSequence() - to maintain the hold
        /// </summary>
        bool Release();

        /// <summary>
        /// Hold this sequence for a while. This is handy when you call monitoring
        /// methods from various object to ensure that the sequence is held
        /// across methods, without passing the sequence from method to method
        /// to invoke only the tracking methods.
        ///
        /// NOTE: Each call to Hold() must be balanced with a call to ReleaseHold().
        ///
        /// </summary>
        void Hold();


        /// <summary>
        /// Balances one Hold call. Unbalanced calls keep the sequence held or release it too early.
        /// </summary>
        void ReleaseHold();

        /// <summary>
        /// Record a new internal operation on ths sequence.
        /// </summary>
        /// <param name="tracker">
        /// An instance of Tracker that's a wrapper for the
        /// task. Test ISequenceFactory.CreateTracker()
        /// </param>
        /// <param name="trackerFactory">
        /// TrackerFactory to be used.
        /// </param>
        /// <param name="agent"> The Agent monitoring this </param>
        /// <param name="isBackgroundTransaction"> whether the transaction is a background one </param>
        /// <returns>True if the tasks was initiated, false if not</returns>
        bool StartTracker(ITracker tracker, ITrackerFactory trackerFactory, IAgent agent, bool isBackgroundTransaction);

        /// <summary>
        /// Marks a tracker as being finished.
        ///
        /// Non-balanced calls to FinishTracker() are tolerated to an extent. If an unbalanced call
        /// is detected (i.e. an the tracker that finished is not the first one on the call stack)
        /// the call stack is traversed and all trackers that have not been finished are set
        /// to failed with an missing finish.
        ///
        /// </summary>
        /// <param name="tracker"> the tracker being finished </param>
        /// <param name="agent"> The Agent monitoring this </param>
        void FinishTracker(ITracker tracker, IAgent agent);


        /// <summary>
        /// Marks the sequence as being finished for the current tracker in progress.
        /// 
        /// Non-balanced calls to FinishTracker() are tolerated to an extent. If an unbalanced call
        /// is detected (i.e. an the tracker that finished is not the first one on the call stack)
        /// the call stack is traversed and all trackers that have not been finished are set
        /// to failed with an missing finish.
        /// 
        /// </summary>
        /// <param name="trackerMethodName">The method name that should be set to the current tracker.</param>
        /// <param name="agent">The Agent monitoring this</param>
        /// <param name="additionalData">additional data for the tracker</param>
        void FinishTracker(String trackerMethodName, IAgent agent, IAdditionalData additionalData);

        /// <summary>
        /// Marks a tracker as having been finished with an exception
        ///
        /// </summary>
        /// <param name="tracker"> the tracker being finished </param>
        /// <param name="e"> the exception the tracker finished with </param>
        /// <param name="agent"> The Agent monitoring this </param>
        void FinishTracker(ITracker tracker, IException e, IAgent agent);

        /// <summary>
        /// Records occurence of exception with the given exception message
        /// </summary>
        void RecordExceptionCount(String exceptionType);

        /// <summary>
        /// Records occurence of sql exception with the given exception message
        /// </summary>
        void RecordSqlExceptionCount(String sqlExceptionType);

        /// <summary>
        /// Method to decide whether to drop this transaction
        /// </summary>
        bool DropSequence(IConfigurationManager configManager);

        /// <summary>
        /// If there is an exception during the execution of the sequence, this method marks that the errored finish of the tracker and pops it from CallStack 
        /// and stores error information.
        /// </summary>
        void ErroredFinshSequence(ITracker tracker, IAgent agent, IException exception);

        /// <summary>
        /// If there is an exception during the execution of the sequence, need to close the extra tracker in the callStack.
        /// </summary>
        ITracker RemoveTrackerFromCallStack();

        /// <summary>
        /// Method to mark the tracker to have been finished and added as child to its parent
        /// </summary>
        void FinishAndAddToParent(ITracker tracker, IAgent agent);
    }
}
