/*
 * HTTP request tracker for Amazon calls. It differs from its base only in also counting each
 * tracked call as a cloud call.
 */
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Trackers.http.Cloud
{
    public class AmazonTracker : HttpRequestTracker, IHttpTracker
    {
        public AmazonTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {

        }
        
        /// <summary>
        /// The base counting runs first, and the cloud call count is added on top of it.
        /// </summary>
        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            trackerCountData.IncrementCloudCallCount();
        }
        
    }
}
