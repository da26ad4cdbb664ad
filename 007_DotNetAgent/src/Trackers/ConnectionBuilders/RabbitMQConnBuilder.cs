/*
 * Records the RabbitMQ broker of an intercepted object by reading its public HostName, Uri and
 * Port properties through reflection. BuildServer and BuildUri both run the virtual
 * ParseConnectionDetails, which returns early once host and external URL are both set. BuildUri
 * also skips it when a URL is already stored. Subclasses override that parser and reuse LOCALHOST.
 */
using System;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class RabbitMQConnBuilder : ConnectionInfoBuilder
    {
        /// <summary>
        /// Protected so that subclasses map a "." host to the same name.
        /// </summary>
        protected const string LOCALHOST = "localhost";
        private const string FORMAT_NAME = "FormatName";   
        private int DEFAULT_PORT = 5672;
        public RabbitMQConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            // RabbitMQ is considered an 'external' call since the database is always at a
            // remote server.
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
                // Port 5672 is stored first and kept when Port is empty or does not convert.
                this.ConnectionInfo.Port = DEFAULT_PORT;
                string hostname = GetValue(Signature.ThisObject, "HostName");
                string uri = GetValue(Signature.ThisObject, "Uri");
                string port = GetValue(Signature.ThisObject, "Port");

                if (!string.IsNullOrEmpty(port))
                {
                    try
                    {
                        this.ConnectionInfo.Port = Convert.ToInt32(port);
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(uri))
                    this.HttpConnectionInfo.SetExternalUrl(uri.ToString());

                // Without a HostName, the host is cut from the Uri text between the first colon
                // and the first backslash. For x:broker\q the colon is at 1 and the backslash at
                // 8, giving broker. With no backslash, Substring throws and the catch logs it,
                // leaving the port and URL already stored.
                if (string.IsNullOrEmpty(hostname) && !string.IsNullOrEmpty(uri))
                {
                    int index1 = uri.IndexOf(':');
                    int index2 = uri.IndexOf('\\');
                    hostname = uri.Substring(index1 + 1, index2 - index1 - 1);
                }

                if (!string.IsNullOrEmpty(hostname))
                {
                    // "." maps to localhost and colons become underscores before the host is
                    // stored.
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
