/*
 * A transaction's tracker list, with push and pop for a call stack; push returns an int, and the
 * parent lookup returns int?, which can be null.
 */
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITransactionTrackerState
    {
        IList<ITracker> Trackers { get; }

        int CallStackPush(ITracker tracker);

        void CallStackPop(ITracker tracker,bool notifyParent=false,bool forceEnd=false);

        int? ParentTrackerId(ITracker tracker);

    }
}
