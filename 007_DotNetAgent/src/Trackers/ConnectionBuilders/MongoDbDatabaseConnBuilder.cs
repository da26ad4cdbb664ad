/*
 * Reads the MongoDB server host and port from a client object through reflection over
 * Settings.Server. BuildServer calls the virtual ParseConnectionDetails, which here passes the
 * intercepted object itself. The collection builder overrides it to pass that object's Client
 * property instead. Both paths end in ParseMongoConnectionSettings.
 */
using System;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class MongoDbDatabaseConnBuilder : ConnectionInfoBuilder
    {
        private const string LOCALHOST = "localhost"; // No I18N

        private const string FORMAT_NAME = "FormatName";        // No I18N

        private int DEFAULT_PORT = 27017;
        public MongoDbDatabaseConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            // MongoDb is considered an 'external' call since the database is always at a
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

        protected virtual void ParseConnectionDetails()
        {
            if (!string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && !string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                return;

            // Ignore parsing connection details if this object is null
            if (Signature.ThisObject == null)
                return;

            ParseMongoConnectionSettings(Signature.ThisObject);
        }

        protected void ParseMongoConnectionSettings(object mongoDbClient)
        {
            try
            {
                if (mongoDbClient == null)
                    return;

                // Port 27017 is stored first and kept when Port is missing or not a number, since
                // the conversion error is swallowed.
                this.ConnectionInfo.Port = DEFAULT_PORT;

                object mgSettings = GetPublicProperty(mongoDbClient, "Settings");
                object server = GetPublicProperty(mgSettings, "Server");
                // GetValue returns an empty string for a null object or an absent property, so a
                // missing Settings or Server leaves host and port unset.
                string host = GetValue(server, "Host");
                string port = GetValue(server, "Port");                

                if (!string.IsNullOrEmpty(port))
                {
                    try
                    {
                        this.ConnectionInfo.Port = Convert.ToInt32(port);
                    }
                    catch { }
                }

                if (!string.IsNullOrEmpty(host))
                {
                    // A host of "." is recorded as localhost and colons become underscores, so
                    // host text a:b is stored as a_b.
                    host = (host == ".") ? LOCALHOST : host; // No I18N
                    host = host.Replace(":", "_"); // No I18N
                    this.ConnectionInfo.HostNameOrIP = host;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
