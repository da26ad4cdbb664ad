/*
 * Tracks channel-handler web service calls with exactly the request building and naming of
 * WebServiceTracker. Only a forwarding constructor is declared, so all behaviour comes from the
 * base class, and changes there apply here as well.
 */
using System.Collections.Concurrent;


using System.Runtime.Remoting.Messaging;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;

using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Config;

using System.Web;
using DotNetAgent.BasicTypes.Sequences;
using System.Security;

namespace DotNetAgent.Trackers.http.webservice
{
    [System.Security.SecuritySafeCritical]
    public class ChannelHandlerWebServiceTracker : WebServiceTracker
    {
        public ChannelHandlerWebServiceTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }
    }
}
