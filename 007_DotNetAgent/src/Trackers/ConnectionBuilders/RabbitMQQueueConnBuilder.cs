using System;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    /// <summary>
    /// Reuses the RabbitMQ builder but does no parsing of its own, so host and URL stay as the base
    /// set them.
    /// </summary>
    public class RabbitMQQueueConnBuilder : RabbitMQConnBuilder
    {
        public RabbitMQQueueConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            // RabbitMQ is considered an 'external' call since the database is always at a
            // remote server.
            IsExternal = true;
        }

        /// <summary>
        /// Returns early on known details or a null object; nothing further is read from the queue
        /// object.
        /// </summary>
        protected override void ParseConnectionDetails()
        {
            if (!string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && !string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                return;

            // Ignore parsing connection details if this object is null
            if (Signature.ThisObject == null)
                return;

            try
            {
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
