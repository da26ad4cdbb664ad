using System;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    /// <summary>
    /// Reads connection details from a collection through its public Client property.
    /// </summary>
    public class MongoDbCollectionConnBuilder : MongoDbDatabaseConnBuilder
    {
        private const string LOCALHOST = "localhost"; // No I18N

        private const string FORMAT_NAME = "FormatName";        // No I18N

        public MongoDbCollectionConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            // MongoDb is considered an 'external' call since the database is always at a
            // remote server.
            IsExternal = true;
        }

        protected override void ParseConnectionDetails()
        {
            // Skips the work once both host and URL are filled, so repeated builds do not parse
            // again.
            if (!string.IsNullOrEmpty(this.ConnectionInfo.HostNameOrIP) && !string.IsNullOrEmpty(this.HttpConnectionInfo.ExternalUrl))
                return;

            // Ignore parsing connection details if this object is null
            if (Signature.ThisObject == null)
                return;            

            try
            {
                // A missing Client property yields null, which ParseMongoConnectionSettings
                // ignores.
                object mgObjClient = GetPublicProperty(Signature.ThisObject, "Client");
                ParseMongoConnectionSettings(mgObjClient);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
