/*
 * Names an outgoing search-index call by its method, the target host and the index it addresses.
 * The constructor captures the index name once from the first method argument, and
 * GetFormattedMethodName later joins it with the connection host; other request handling comes
 * from WebRequestTracker.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Managers;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Linq;
using System.Text;

namespace DotNetAgent.Trackers.http.External
{
    public class ElasticSearchTracker : WebRequestTracker
    {
        /// <summary>
        /// Stays empty when MethodArgs is null or empty, when the first argument has been
        /// collected, or when reading it throws; the index tag is then left out of the name.
        /// </summary>
        private string indexName = string.Empty;
        public ElasticSearchTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
            try{
                if (Signature.MethodArgs != null)
                {
                    if (Signature.MethodArgs.Count > 0)
                    {
                        if (Signature.MethodArgs[0].IsAlive)
                            indexName = Signature.MethodArgs[0].Target.ToString();
                    }
                }
            }catch(Exception e){
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}",e.ToString());
            }
        }

        /// <summary>
        /// Example: method "Search", host "node1" and index "orders" give "Search [node1] [Index :
        /// orders]". With no method name, the base format is used instead.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            if (string.IsNullOrEmpty(Signature.MethodName))
            {
                return base.GetFormattedMethodName();
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(Signature.MethodName);
            if (ConnectionInfo != null && !string.IsNullOrEmpty(ConnectionInfo.HostNameOrIP))
            {
                builder.Append(" [" + ConnectionInfo.HostNameOrIP + "]");
            }

            if (!string.IsNullOrEmpty(indexName))
            {
                builder.Append(string.Format(" [Index : {0}]",indexName));
            }
            return builder.ToString();
        }
    }
}
