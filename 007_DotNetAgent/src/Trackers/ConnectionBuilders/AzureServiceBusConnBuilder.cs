/*
 * Marks connections as external and fills in the host, port and external URL by reading properties
 * of the tracked target object through reflection. BuildServer and BuildUri both run
 * ParseConnectionDetails. BuildUri skips it once an external URL exists. Exceptions are logged,
 * not rethrown.
 */
using System;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class AzureServiceBusConnBuilder : ConnectionInfoBuilder
    {
        private const string LOCALHOST = "localhost";
        public AzureServiceBusConnBuilder(IJointPointSignature signature) : base(signature)
		{
            IsExternal = true;
		}

        public override void BuildServer()
        {
            try
            {
                ParseConnectionDetails();
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        public override void BuildUri()
        {
            try
            {                
                // Once an earlier BuildServer call has filled in the external URL, no further
                // reflection is needed.
                if (!string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl))
                    return;

                ParseConnectionDetails();                          
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        protected virtual void ParseConnectionDetails()
        {
            // Parsing goes ahead only while the host or the external URL is still empty and a
            // target object exists. When both are set, repeated calls do nothing.
            if (!(string.IsNullOrEmpty(ConnectionInfo.HostNameOrIP) || string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl)) || Signature.ThisObject == null)
                return;
            try
            {
                // The lookups are tried in order: the MessagingFactory's Address, then the
                // ServiceBusConnection's Endpoint, then FullyQualifiedNamespace. A later lookup
                // runs only when the earlier container property is null.
                object messagingFactory = GetPublicProperty(Signature.ThisObject, "MessagingFactory");
                if (messagingFactory != null)
                {
                    object obj = GetPublicProperty(messagingFactory, "Address");
                    // An Address value that is not a Uri leaves all three fields untouched.
                    Uri uri = obj as Uri;
                    if (uri != null)
                    {
                        HttpConnectionInfo.SetExternalUrl(uri.ToString());
                        ConnectionInfo.HostNameOrIP = uri.Host;
                        // Uri.Port supplies the scheme's default port when the URI names none.
                        ConnectionInfo.Port = uri.Port;
                    }
                }
                else
                {
                    object serviceBusConnection = GetPublicProperty(Signature.ThisObject, "ServiceBusConnection");
                    if(serviceBusConnection != null)
                    {
                        object endPoint = GetPublicProperty(serviceBusConnection, "Endpoint");
                        if (endPoint != null)
                        {
                            Uri uri = endPoint as Uri;
                            if (uri != null)
                            {
                                HttpConnectionInfo.SetExternalUrl(uri.ToString());
                                ConnectionInfo.HostNameOrIP = uri.Host;
                                ConnectionInfo.Port = uri.Port;
                            }
                        }
                    }
                    else
                    {
                        // This path sets only the host. The external URL stays empty, so a later
                        // BuildUri call parses again.
                        string fullyQualifiedNamespace = GetValue(Signature.ThisObject, "FullyQualifiedNamespace");
                        if (!string.IsNullOrEmpty(fullyQualifiedNamespace))
                        {
                            ConnectionInfo.HostNameOrIP = fullyQualifiedNamespace;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }        
    }
}
