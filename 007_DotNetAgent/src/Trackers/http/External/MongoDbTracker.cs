/*
 * Tracker for MongoDB driver operations. It fills the IDbCommandTracker fields by reflection over
 * the driver's operation object and its first method argument. At construction
 * GetMongoOperationInfo reads the operation kind from the type name or its write requests. It
 * reads the collection and database names from "CollectionNamespace" and gets host and port
 * through ExtractMongoHost. It then builds a "NoSQL: ..." SqlQuery. Any failure is logged by the
 * constructor and leaves the tracker partly filled. GetFormattedMethodName joins method name, host
 * and the collection and database fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.DistributedTracing;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.http.External
{
    public class MongoDbTracker : DefaultTracker, IDbCommandTracker
    {
        private string collectionName = string.Empty;
        private string dbName = string.Empty;
      
        #region Constructor
        public MongoDbTracker(ITransactionTrackerState transaction, IJointPointSignature signature,
                             IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
            // Reflection errors are logged here so that creating the tracker never fails.
            // Properties that were not reached keep their defaults.
            try
            {
                Initialize();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        private void Initialize()
        {
           
            GetMongoOperationInfo();
        }
        #endregion

        #region IDbCommandTracker Members

        /// <summary>
        /// In this class only SqlQuery, DatabaseName, Host and Port are assigned; the other members
        /// keep their defaults.
        /// </summary>
        public string CommandText { get; protected set; }
        public string SqlQuery { get; protected set; }
        public string ConnectionString { get; protected set; }
        public string Host { get; protected set; }
        public int Port { get; protected set; }
        public string DatabaseName { get; protected set; }
        public bool IsDbRootTracker { get; protected set; }
        public CommandType CommandType { get; protected set; }
        public IQueryInfo QueryInfo { get; protected set; }
        public IDictionary<string, object> CommandParameters { get; protected set; }

        #endregion

        /// <summary>
        /// For method "Execute" and host "h1", this returns "Execute [h1]", followed by
        /// "[Collection: c]" and "[DB: d]" when those fields are non-empty.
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

            if (!string.IsNullOrEmpty(collectionName))
            {
                builder.Append(string.Format(" [Collection: {0}]", collectionName));
            }

            if (!string.IsNullOrEmpty(dbName))
            {
                builder.Append(string.Format(" [DB: {0}]", dbName));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns early with nothing set when there is no instrumented object. The namespace
        /// lookups include non-public properties, and any missing step leaves the collection or
        /// database name null.
        /// </summary>
        public void GetMongoOperationInfo()
        {
            object obj = Signature.ThisObject;
            if (obj == null)
                return;

            var type = obj.GetType();
            string operation = GetOperation(type);

            var collectionNamespaceProperty = type.GetProperty("CollectionNamespace", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var collectionNamespace = collectionNamespaceProperty?.GetValue(obj);

            string dbnamespace = null;
            string collectionName = null;

            if (collectionNamespace != null)
            {
                var collectiontype = collectionNamespace.GetType();
                var collectionNameProperty = collectiontype.GetProperty("CollectionName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                collectionName = collectionNameProperty?.GetValue(collectionNamespace)?.ToString();

                var databaseNamespaceproperty = collectiontype.GetProperty("DatabaseNamespace",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var databasenamespaceValue = databaseNamespaceproperty?.GetValue(collectionNamespace);

                if (databasenamespaceValue != null)
                {  
                    var dbnamespacetype = databasenamespaceValue.GetType();
                    var dbProperty = dbnamespacetype.GetProperty("DatabaseName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    dbnamespace = dbProperty?.GetValue(databasenamespaceValue)?.ToString();
                }
            }

            // Host lookup runs before SqlQuery is built, so an exception there skips the query
            // text and DatabaseName.
            ExtractMongoHost();
            var op = (operation ?? "").ToLowerInvariant();
            string dbtype;
            // The operation is lowercased only for this choice. "find" and "delete" read "from",
            // and all other kinds read "in".
            if (op == "find" || op == "delete")
                dbtype = "from";
            else if (op == "insert" || op == "update")
                dbtype = "in";
            else
                dbtype = "in";

            // For a find on "users", this gives "NoSQL: find from users". For a bulk write whose
            // last request is a delete, it gives "NoSQL: DELETE from users". A missing collection
            // name shows as "unknown".
            SqlQuery = "NoSQL: " + (operation ?? "unknown") +
                       " " + dbtype + " " + (collectionName ?? "unknown");
            DatabaseName = dbnamespace;

        }


        /// <summary>
        /// The type "FindOperation`1" loses its generic arity suffix and then "Operation", which
        /// leaves "find". Every other name defaults to "Insert" and is then refined from the
        /// Requests items. The last item that matches decides, with Insert checked before Update
        /// and before Delete on each item.
        /// </summary>
        private string GetOperation(Type type)
        {
            object obj = Signature.ThisObject;
            var writeOperationValue = obj.GetType().Name;
            if (writeOperationValue.Contains("`")) writeOperationValue = writeOperationValue.Substring(0, writeOperationValue.IndexOf("`"));
            if (writeOperationValue.EndsWith("Operation")) writeOperationValue = writeOperationValue.Substring(0, writeOperationValue.Length - "Operation".Length);
            writeOperationValue = writeOperationValue.ToLowerInvariant();
            if (writeOperationValue.ToLower() != "find")
            {
                writeOperationValue = "Insert";
                var requestsProperty = obj.GetType().GetProperty("Requests",
                    BindingFlags.Public | BindingFlags.Instance);
                var requestsValue = requestsProperty?.GetValue(obj) as System.Collections.IEnumerable;
                if (requestsValue != null)
                {
                    foreach (var w in requestsValue)
                    {
                        var writeOperationValueType = w.GetType().Name;
                        if (writeOperationValueType.Contains("Insert")) writeOperationValue = "INSERT";
                        else if (writeOperationValueType.Contains("Update")) writeOperationValue = "UPDATE";
                        else if (writeOperationValueType.Contains("Delete")) writeOperationValue = "DELETE";
                    }
                }
            }
            return writeOperationValue;
        }


        public void ExtractMongoHost()
        {

            // This read is outside the try, so an empty argument list throws out to the
            // constructor's catch.
            object channelObject = Signature.MethodArgs[0].Target;
            if (channelObject == null) return;
            try
            {
                // Follows ChannelSource, then Server, then EndPoint, and stops quietly when any
                // link is null.
                var type = channelObject.GetType();

                var channelSourceProperty = type.GetProperty("ChannelSource",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var channelSourceValue = channelSourceProperty?.GetValue(channelObject);


                if (channelSourceValue != null)
                {
                    var serverProperty = channelSourceValue.GetType().GetProperty("Server",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var serverValue = serverProperty?.GetValue(channelSourceValue);
                    if (serverValue != null)
                    {

                        var endPointProperty = serverValue.GetType().GetProperty("EndPoint",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        var endPointValue = endPointProperty?.GetValue(serverValue);

                        if (endPointValue == null) return;

                        Type endPointType = endPointValue.GetType();
                        string host = string.Empty;

                        // IPEndPoint yields its Address and DnsEndPoint its Host name. Any other
                        // endpoint type leaves host empty, but the port is still read.
                        if (endPointType.FullName == "System.Net.IPEndPoint")
                        {
                            var addressProperty = endPointType.GetProperty("Address");
                            host = addressProperty?.GetValue(endPointValue)?.ToString();
                        }

                        if (endPointType.FullName == "System.Net.DnsEndPoint")
                        {
                            var hostProperty = endPointType.GetProperty("Host");
                            host = hostProperty?.GetValue(endPointValue)?.ToString();
                        }

                        Port = GetPort(endPointValue);
                        Host = host;

                        AgentLogger.Instance.Log.Debug("Host : "+Host.ToString());
                        AgentLogger.Instance.Log.Debug("Port : "+Port.ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", exception.ToString());
            }
        }
        
        /// <summary>
        /// Returns -1 when the endpoint has no public "Port" property or it reads as null.
        /// </summary>
        private static int GetPort(object endPoint)
        {
            var endPointType = endPoint?.GetType();
            var portProperty = endPointType?.GetProperty("Port");
            return (int?)portProperty?.GetValue(endPoint) ?? -1;
        }
        
        /// <summary>
        /// Always empty; this tracker supplies no span id.
        /// </summary>
        public string TransactionSpanId { get { return string.Empty; } }
    }
}
