/*
 * RabbitMQ tracker for MassTransit calls. It keeps the parent's queue-name capture and counting
 * but names the metric after the method and the connection's external URL instead of the host and
 * queue.
 */
using System.Text;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes;
namespace DotNetAgent.Trackers.http.External
{
    public class MassTransitRabbitMQTracker : RabbitMQTracker
    {
        #region Constructor

        public MassTransitRabbitMQTracker
            (ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager) : base(transaction, signature, metricManager)
        {
        }

        #endregion

        #region IHttpTracker Members
        /// <summary>
        /// For method "Publish" with URL u, this gives "Publish [u]". The parsed queue name is not
        /// part of this name.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            if (string.IsNullOrEmpty(Signature.MethodName))
                return base.GetFormattedMethodName();
            StringBuilder builder = new StringBuilder();
            builder.Append(Signature.MethodName);
            if (ConnectionInfo != null && !string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl))
            {
                builder.Append(" [" + HttpConnectionInfo.ExternalUrl + "]");
            }
            return builder.ToString();
        }
        #endregion
    }
}
