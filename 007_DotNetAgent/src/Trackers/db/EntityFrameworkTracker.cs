/*
 * Entity Framework call tracker that adds nothing to DefaultTracker and passes its constructor
 * arguments straight to the base class.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers.db
{
    public class EntityFrameworkTracker : DefaultTracker
    {
        public EntityFrameworkTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager) : base(transaction, signature, metricManager)
        {
        }
    }
}
