/*
 * Tracks a call on a database connection object and reports it under a "Class.Method [host]"
 * label. The constructor copies the connection string and database name from the intercepted
 * object and marks the call as external. At push time, a nested call on the same connection
 * instance under another connection tracker is dropped. Metrics are recorded only when this
 * tracker is the root. Each counted tracker also raises the SQL connection count.
 */
using System;
using System.Data;
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.db
{
    public class DbConnectionTracker : DefaultTracker, IDbConnectionTracker, ITracker
    {
        /// <summary>
        /// Stays empty unless the connection reports a non-empty Database value.
        /// </summary>
        private string _databaseName = string.Empty;
        public DbConnectionTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager) : base(transaction, signature, metricManager)
        {
            try
            {
                var connection = signature.ThisObject as IDbConnection;
                if (connection != null)
                {
                    ConnectionString = connection.ConnectionString;
                    // A failure while reading Database is swallowed, so the connection string
                    // already copied is kept and the name stays empty.
                    try
                    {
                        if (!string.IsNullOrEmpty(connection.Database))
                            _databaseName = connection.Database;
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // Set whether or not ThisObject is an IDbConnection, as long as nothing above
                // threw.
                HasExternalCall = true;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("DbConnectionTracker ctor Ex: {0}", e.ToString());
            }
        }

        public override int CallStackPush()
        {
            /**
            * This is done to ensure that the records for the below scenario has valid exclusive time.
            *
            * 1. SqlDataAdapter(sqlCommand).Fill(DataTable)
            *   1.1 SqlCommand.ExecuteReader
            *   1.2 SqlDataReader.ReadFirst
            *
            * Otherwise, the exclusive time of a record may exceed the total time when SqlCommad.ExecuteReader() is called by the stored procedure Fill().
            *
            */
            if (ParentTracker is IDbConnectionTracker && !(ParentTracker is Db2TransactionTracker))
            {
                // The check compares object references, so the tracker drops only when both
                // trackers wrap the very same instance. In that case it is marked droppable and
                // returns -1 without calling the base push.
                var thisObject = Signature?.ThisObject;
                if (thisObject != null && thisObject == ParentTracker.Signature?.ThisObject)
                {
                    CanDropTracker = true;
                    return -1;
                }
            }

            return base.CallStackPush();
        }

        public override void TrackMetric(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
            /**
             * If Parent tracker is a DbConnectionTracker, then add above statements won't get excuted sine they are covered in their Parents
             * So avoiding them here explicitely.
             */
            if (IsRootTracker)
            {
                // Non-root connection trackers record nothing here.
                base.TrackMetric(transactionMetricData, config);
            }
        }
        
        public string ConnectionString { get; private set; }

        /// <summary>
        /// Falls back to an empty string and port 0 when ConnectionInfo is null or its host is
        /// null.
        /// </summary>
        public string Host => ConnectionInfo != null ? ConnectionInfo.HostNameOrIP ?? string.Empty : string.Empty;
        public int Port => ConnectionInfo != null ? ConnectionInfo.Port : 0;
        public string DatabaseName => _databaseName;

        public override string GetFormattedMethodName()
        {
            if (string.IsNullOrEmpty(Signature.MethodName))
            {
                AgentLogger.Instance.Log.Error("Parsing error.. Method name is empty.");
                return base.GetFormattedMethodName();
            }

            // For example, "A.B.SqlConnection.Open" becomes "SqlConnection.Open". A name with
            // fewer than three dot-separated parts parses to empty, so the raw name is used
            // instead.
            var methodName = ParseMethodName(Signature.MethodName);
            if (string.IsNullOrEmpty(methodName))
            {
               methodName = Signature.MethodName;
            }

            var queryString = new StringBuilder();
            queryString.Append(methodName);

            var host = Host;
            // The host suffix is added only when it is known, giving a label such as
            // "SqlConnection.Open [dbhost]".
            if (!string.IsNullOrEmpty(host))
                queryString.Append(" [" + host + "]");
            
            return queryString.ToString();
        }

        private string ParseMethodName(string p)
        {
            var returnValue = string.Empty;
            if (string.IsNullOrEmpty(p))
            {
                AgentLogger.Instance.Log.Error("Parsing error.. Method name is empty.");
                return returnValue;
            }

            var className = p.Split(new[] {"."}, StringSplitOptions.RemoveEmptyEntries);
            // Requires at least three parts. "SqlConnection.Open" splits into two parts, so it
            // yields an empty string.
            if (className.Length - 2 > 0)
            {
                var functionName = className[className.Length - 1];
                var actualClassName = className[className.Length - 2];
                returnValue = actualClassName + "." + functionName;
            }
        
            return returnValue;
        }

        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            // Counted on top of whatever the base increments.
            trackerCountData.IncrementSqlConnectionCount();
        }
    }
}
