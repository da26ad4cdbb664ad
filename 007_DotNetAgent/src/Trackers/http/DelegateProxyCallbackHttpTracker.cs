/*
 * Specializes the HTTP request tracker only in how it names itself: construction is forwarded
 * unchanged, and the display name is the base name with a fixed page-load tag in front.
 */
using System.Collections.Concurrent;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.Trackers.http
{
    public class DelegateProxyCallbackHttpTracker : HttpRequestTracker
    {
        public DelegateProxyCallbackHttpTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }

        public override string GetFormattedMethodName()
        {
            string name = base.GetFormattedMethodName();
            // Example: a base name of "Orders.Load()" becomes "[Page_load] Orders.Load()", and any
            // response code or URL text the base appended stays at the end.
            name = "[Page_load] " + name;
            return name;
        }
    }
}
