/*
 * Finds the Elasticsearch node an intercepted client talks to by reflection: the client's
 * Settings, then the ConnectionPool declared on an Elasticsearch.Net interface, then the first
 * entry of its Nodes. BuildServer and BuildUri share one parser that fills host, port and external
 * URL together. The parser returns at once when host and URL are both already set, so calling both
 * steps repeats no lookup.
 */
using WelreRel.DotNetAgent.Logging;
using System;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class ElasticSearchConnBuilder : ConnectionInfoBuilder
    {
        private int DEFAULT_PORT = 9200;
        private const string LOCALHOST = "localhost"; // No I18N

        public ElasticSearchConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            IsExternal = true;
        }

        public override void BuildServer()
        {
            try
            {
                ParseConnectionDetails();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        public override void BuildUri()
        {
            try
            {
                if (!string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                    return;

                ParseConnectionDetails();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        protected virtual void ParseConnectionDetails()
        {
            if (!string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && !string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                return;

            // Ignore parsing connection details if this object is null
            if (Signature.ThisObject == null)
                return;

            try
            {
                // Port 9200 is stored first so it remains when no node Uri is found.
                this.ConnectionInfo.Port = DEFAULT_PORT;

                Uri uri = null;

                object clientSettings = GetPublicProperty(Signature.ThisObject, "Settings");
                if (clientSettings != null)
                {
                    // Looked up on the named interface rather than on the settings type itself. A
                    // missing interface or property yields null, and that null passes harmlessly
                    // through the next GetPublicProperty call.
                    object connectionConfigValues = GetDeclaredPropertyValue(clientSettings,"Elasticsearch.Net.IConnectionConfigurationValues", "ConnectionPool");
                    object nodes = GetPublicProperty(connectionConfigValues, "Nodes");
                    if (nodes != null)
                    {
                        // Only the first node is used.
                        foreach (var node in nodes as System.Collections.IEnumerable)
                        {
                            uri = GetPublicProperty(node, "Uri") as Uri;
                            break;
                        }
                    }
                }

                if (uri == null)
                    return;

                // A node Uri with host es1 and port 9201 stores port 9201 and host es1, and its
                // full absolute text, path included, becomes the external URL.
                this.ConnectionInfo.Port = uri.Port;
                this.HttpConnectionInfo.SetExternalUrl(uri.AbsoluteUri.ToString());
                this.ConnectionInfo.HostNameOrIP = uri.Host;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
