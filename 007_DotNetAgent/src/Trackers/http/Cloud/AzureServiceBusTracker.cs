/*
 * Web-request tracker for Azure Service Bus calls. It names its metric after the method, the host
 * and the queue or entity. The constructor reads the queue name by reflection from public "Path"
 * and "EntityPath" properties on the instrumented object. GetFormattedMethodName appends those
 * parts when present.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using WelreRel.DotNetAgent.Logging;
using Timer = DotNetAgent.Util.Timer;
using DotNetAgent.Trackers.http.External;
using DotNetAgent.BasicTypes;
namespace DotNetAgent.Trackers.http.Cloud
{
    public class AzureServiceBusTracker : WebRequestTracker
    {
        /// <summary>
        /// Stays empty when neither property is found, and the name then carries no queue part.
        /// </summary>
        private string queueName = string.Empty;

        public AzureServiceBusTracker
            (ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
            try
            {
                // "EntityPath" is read after "Path", so when both exist the entity path wins.
                object path = GetObject(Signature.ThisObject, "Path");
                if (path != null)
                {
                    queueName = path.ToString();
                }

                object entityPath = GetObject(Signature.ThisObject, "EntityPath");
                if (entityPath != null)
                {
                    queueName = entityPath.ToString();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns null when obj is null or has no public instance property of that name. Read
        /// errors are logged and also give null.
        /// </summary>
        private object GetObject(object obj, string propertyName)
        {
            object result = null;
            try
            {
                if (obj != null)
                {
                    if (
                        obj.GetType().GetProperty(propertyName,
                                                  BindingFlags.GetProperty | BindingFlags.Public |
                                                  BindingFlags.Instance) != null)
                        result = obj.GetType().GetProperty(propertyName,
                                                           BindingFlags.GetProperty | BindingFlags.Public |
                                                           BindingFlags.Instance).GetValue(obj, null);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }

            return result;
        }
        
        /// <summary>
        /// For method "Send", host "h1" and queue "orders", this returns "Send [h1] [Queue :
        /// orders]". Without a method name the base format is used unchanged.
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
    }
}
