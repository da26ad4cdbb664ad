/*
 * Web-request tracker for Redis calls. It reads the command and key text by reflection from the
 * first method argument's public "CommandAndKey" property and appends it to the metric name. Each
 * call is counted both as a web request, through the base, and as a cache call.
 */
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
namespace DotNetAgent.Trackers.http.External
{
    public class RedisTracker : WebRequestTracker
    {
        private string keyName = string.Empty;

        #region Constructor

        public RedisTracker
            (ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager) : base(transaction, signature, metricManager)
        {
            // Needs at least one live argument whose object exposes CommandAndKey. Otherwise
            // keyName stays empty, and errors are swallowed so construction never fails.
            try
            {
                if (Signature.MethodArgs != null)
                {
                    if (Signature.MethodArgs.Count > 0)
                    {
                        if (Signature.MethodArgs[0].IsAlive)
                        {
                            object requestMessage = Signature.MethodArgs[0].Target;

                            if(requestMessage != null)
                            {
                                var keyprop = requestMessage.GetType().GetProperty("CommandAndKey", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                if(keyprop != null)
                                {
                                    object key = keyprop.GetValue(requestMessage,null);
                                    if(key != null)
                                        keyName = key.ToString();
                                }
                            }
                        }  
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
        /// Returns the method name, then " [host]" when known, then the key text in brackets, for
        /// example "Execute [h1] [&lt;key text&gt;]".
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
            if (!string.IsNullOrEmpty(keyName))
            {
                builder.Append(string.Format(" [{0}]", keyName));
            }
            return builder.ToString();
        }
        #endregion

        /// <summary>
        /// The base already counts a web request, so each Redis call adds to both the web request
        /// and cache call counts.
        /// </summary>
        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            trackerCountData.IncrementCacheCallCount();
        }
    }
}
