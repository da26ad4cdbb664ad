using System;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    /// <summary>
    /// Reads the MSMQ queue path from the queue object's FormatName property.
    /// </summary>
    public class MsmqConnBuilder : ConnectionInfoBuilder
    {
        private const string LOCALHOST = "localhost"; // No I18N

        private const string FORMAT_NAME = "FormatName";        // No I18N

        private int DEFAULT_PORT = 1801;
        public MsmqConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            // Msmq is considered an 'external' call since the database is always at a
            // remote server.
            IsExternal = true;
        }

        public override void BuildServer()
        {
            try
            {
                ParseConnectionDetails();
                // The port is always 1801 for MSMQ; no port is read from the queue.
                SetConnectionInfo(ConnectionInfo.HostNameOrIP, DEFAULT_PORT);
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
                // BuildServer may already have filled the URL, so the work is not done twice.
                if (!string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                    return;

                ParseConnectionDetails();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        private void ParseConnectionDetails()
        {
            if (!string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && !string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                return;

            // Ignore parsing connection details if this object is null
            if (Signature.ThisObject == null)
                return;

            try
            {
                string formatName = GetValue(Signature.ThisObject, FORMAT_NAME);
                // Takes the part after the first '='; a format name without '=' throws and is
                // logged below.
                string messageQ = formatName.Split('=')[1];

                if (!string.IsNullOrEmpty(messageQ))
                    this.HttpConnectionInfo.SetExternalUrl(messageQ);

                string hostname = string.Empty;

                try
                {
                    // Queue paths that are not valid URIs throw here; the empty catch leaves the
                    // hostname for the manual parse below.
                    Uri messageUri = new Uri(messageQ);
                    
                    // If our parser did not throw an exception, it means the URI was valid and
                    // usable. Let's grab the hostname from the URI.
                    hostname = messageUri.Host;
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(hostname))
                {
                    // Hack to get the hostname, when the full FQDN isn't mentioned as a Host (maybe
                    // because of SSO).
                    int index1 = messageQ.IndexOf(':');
                    int index2 = messageQ.IndexOf('\\');
                    hostname = messageQ.Substring(index1 + 1, index2 - index1 - 1);
                }

                if (!string.IsNullOrEmpty(hostname))
                {
                    // "." denotes the local machine, so it is recorded as localhost.
                    hostname = (hostname == ".") ? LOCALHOST : hostname; // No I18N
                    hostname = hostname.Replace(":", "_"); // No I18N
                    this.ConnectionInfo.HostNameOrIP = hostname;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
