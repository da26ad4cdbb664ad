/*
 * Web-request tracker for RabbitMQ calls. It takes a queue name from the instrumented method's
 * arguments and adds the host and queue to the metric name. Counting and the span JSON come from
 * WebRequestTracker.
 */
using System.Collections.Generic;
using System.Text;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes;
namespace DotNetAgent.Trackers.http.External
{
    public class RabbitMQTracker : WebRequestTracker
    {
        private string queueName = string.Empty;

        #region Constructor

        /// <summary>
        /// With one argument the queue comes from argument 0, and with two from argument 1. Any
        /// other count, a dead argument or a null target leaves the name empty. Errors are
        /// swallowed so construction never fails.
        /// </summary>
        public RabbitMQTracker
            (ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager) : base(transaction, signature, metricManager)
        {
            try
            {
                if (Signature.MethodArgs != null)
                {
                    if (Signature.MethodArgs.Count == 1)
                    {
                        if (Signature.MethodArgs[0].IsAlive)
                            queueName = Signature.MethodArgs[0].Target.ToString();
                    }
                    else if (Signature.MethodArgs.Count == 2)
                    {
                        if (Signature.MethodArgs[1].IsAlive)
                            queueName = Signature.MethodArgs[1].Target.ToString();
                    }
                }
            }
            catch
            {
               
            }
        }

        #endregion

        #region IHttpTracker Members
        /// <summary>
        /// For method "BasicPublish", host "h1" and queue "jobs", this returns "BasicPublish [h1]
        /// [Queue : jobs]".
        /// </summary>
        public override string GetFormattedMethodName()
        {
            if (string.IsNullOrEmpty(Signature.MethodName))
                return base.GetFormattedMethodName();
            StringBuilder builder = new StringBuilder();
            builder.Append(Signature.MethodName);
            if (ConnectionInfo != null && !string.IsNullOrEmpty(ConnectionInfo.HostNameOrIP))
            {
                builder.Append(" [" + ConnectionInfo.HostNameOrIP + "]");
            }
            if (!string.IsNullOrEmpty(queueName))
            {
                builder.Append(string.Format(" [Queue : {0}]", queueName));
            }
            return builder.ToString();
        }
        #endregion
    }
}
