/*
 * Takes the RabbitMQ target of a MassTransit call from the non-public DestinationAddress property
 * of the intercepted object, in place of the parent's HostName, Uri and Port lookups.
 */
using WelreRel.DotNetAgent.Logging;
using System;

namespace DotNetAgent.Trackers.ConnectionBuilders
{   
    public class MassTransitRabbitMQConnBuilder : RabbitMQConnBuilder
    {
        public MassTransitRabbitMQConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            
        }

        protected override void ParseConnectionDetails()
        {
            if (!string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && !string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                return;

            // Ignore parsing connection details if this object is null
            if (Signature.ThisObject == null)
                return;

            try
            {
                // A value that is not a Uri makes the cast throw, and the catch below logs it.
                Uri destination = (Uri)GetNonPublicProperty(Signature.ThisObject, "DestinationAddress");
                if(destination != null)
                {
                    // The whole destination Uri text, path included, becomes the external URL.
                    this.HttpConnectionInfo.SetExternalUrl(destination.ToString());
                    string hostname = destination.Host;
                    if (!string.IsNullOrEmpty(hostname))
                    {
                        // A host of "." becomes localhost and colons become underscores. This
                        // override sets no port, so ConnectionInfo.Port stays as it was.
                        hostname = (hostname == ".") ? LOCALHOST : hostname; // No I18N
                        hostname = hostname.Replace(":", "_"); // No I18N
                        this.ConnectionInfo.HostNameOrIP = hostname;
                    }
                }                
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
