/*
 * HTTP request tracker for Azure calls. It counts each call as a cloud call on top of the base
 * counts and otherwise keeps base behaviour.
 */
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Trackers.http.Cloud
{
    public class AzureTracker : HttpRequestTracker, IHttpTracker
    {
        #region Constructor
        public AzureTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {

        }
        #endregion

        #region HttpTracker Overriden Methods
        /// <summary>
        /// Only delegates to the base; finishing logic is unchanged.
        /// </summary>
        public override void Finish()
        {
            base.Finish();
        }

        /// <summary>
        /// The base counts run first, and then one cloud call is added per tracked Azure call.
        /// </summary>
        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            trackerCountData.IncrementCloudCallCount();
            
        }
        #endregion
    }
}
