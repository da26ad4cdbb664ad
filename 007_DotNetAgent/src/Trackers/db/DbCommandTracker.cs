/*
 * Captures what it needs from the command at construction, while the command is still live, so
 * later reporting does not depend on the command object. Finish decides whether a SQL stack trace
 * is kept, and GetTraceType and CallerInfo report it only when that flag was set. TrackMetric
 * parses the statement through the lazy QueryInfo and adds the duration to three DB metric maps
 * keyed by operation and table. GetFormattedMethodName builds the label shown for the call from
 * the same parsed SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.Metrics;
using DotNetAgent.Metrics.MetricData;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.db
{
    /// <summary>
    /// Times one ADO.NET command (ExecuteReader, ExecuteNonQuery, ExecuteScalar...) of a
    /// transaction. It keeps the command by weak reference and reads its text, type, connection
    /// string, database and, when SQL is captured unparameterised, its parameter values. The
    /// statement is parsed (QueryInfo) on first use. A command slower than the SQL trace threshold
    /// (sqlTraceT, ms) keeps the stack it finished on and marks the transaction for a SQL trace.
    /// Metrics go into the transaction's DB maps: "db/all/all" and "db/op/all" for the whole
    /// application, "db/op/table" under the transaction's name.
    /// </summary>
    public class DbCommandTracker : DefaultTracker, IDbCommandTracker
    {
        /// <summary>
        /// Held weakly so the tracker does not keep the command alive. Release drops even the weak
        /// reference.
        /// </summary>
        protected WeakReference dbCommand;
        protected string databaseName = string.Empty;
        protected float sqlTraceT;
        protected bool canCaptureSql;
        protected bool parameterised;
        private IQueryInfo queryInfo;
        private bool hasSqlStackTrace;

        public DbCommandTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager, float sqlTraceT, bool canCaptureSql, bool parameterised)
            : base(transaction, signature, metricManager)
        {
            this.sqlTraceT = sqlTraceT;
            this.canCaptureSql = canCaptureSql;
            this.parameterised = parameterised;
            // Set before the command is read, so the call counts as external even if reading the
            // command throws.
            HasExternalCall = true;
            try
            {
                IDbCommand command = signature.ThisObject as IDbCommand;
                if (command != null)
                {
                    dbCommand = new WeakReference(command);
                    CommandText = command.CommandText;
                    CommandType = command.CommandType;
                    // Parameter values are read only when SQL is captured unparameterised;
                    // otherwise CommandParameters stays null.
                    if (canCaptureSql && !parameterised)
                        CommandParameters = ReadParameters(command);
                    // With no connection, ConnectionString stays null and databaseName keeps its
                    // empty default.
                    if (command.Connection != null)
                    {
                        ConnectionString = command.Connection.ConnectionString;
                        databaseName = command.Connection.Database;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the command is logged, and the tracker keeps whatever
                // fields were already set.
                AgentLogger.Instance.Log.ErrorFormat("DbCommandTracker ctor Ex: {0}", ex.ToString());
            }
        }

        #region IDbCommandTracker Members

        public string CommandText { get; protected set; }

        public CommandType CommandType { get; protected set; }

        public string ConnectionString { get; protected set; }

        public IDictionary<string, object> CommandParameters { get; protected set; }

        public virtual string TransactionSpanId { get; protected set; }

        /// <summary>
        /// Returns empty when the connection reported a null database name.
        /// </summary>
        public string DatabaseName { get { return databaseName ?? string.Empty; } }

        public string Host { get { return ConnectionInfo != null ? ConnectionInfo.HostNameOrIP ?? string.Empty : string.Empty; } }

        public int Port { get { return ConnectionInfo != null ? ConnectionInfo.Port : 0; } }

        public bool IsDbRootTracker { get { return IsRootTracker; } }

        /// <summary>
        /// Parsed on first read, so a subclass that sets CommandText after this constructor is
        /// parsed with its own text.
        /// </summary>
        public IQueryInfo QueryInfo
        {
            get
            {
                // A null or empty CommandText leaves queryInfo null, so parsing is tried again on
                // each later read.
                if (queryInfo == null && !string.IsNullOrEmpty(CommandText))
                    queryInfo = new QueryInfo(CommandText, databaseName, CommandType, parameterised);
                return queryInfo;
            }
            protected set { queryInfo = value; }
        }

        /// <summary>
        /// The statement as it is reported (literals replaced when parameterised); empty when SQL
        /// capture is off.
        /// </summary>
        public string SqlQuery
        {
            get
            {
                // With SQL capture off the result is empty, even when the statement could be
                // parsed.
                if (!canCaptureSql || QueryInfo == null)
                    return string.Empty;
                return QueryInfo.Sql;
            }
        }

        #endregion

        public override void Finish()
        {
            base.Finish();
            // For example, with sqlTraceT 500 a 650 ms command keeps the stack it finished on,
            // while a 500 ms one does not because the test is strictly greater. With capture off
            // no stack is kept at any duration.
            if (canCaptureSql && DurationInMilliSeconds > sqlTraceT)
            {
                GenerateStackTrace();
                hasSqlStackTrace = true;
            }
        }

        public override StackTraceTypes GetTraceType(IConfigurationManager configManager)
        {
            // Reports SQLThreshold only for a command that kept its stack in Finish, whatever
            // configuration is passed in.
            return hasSqlStackTrace ? StackTraceTypes.SQLThreshold : StackTraceTypes.None;
        }

        public override object CallerInfo()
        {
            if (!hasSqlStackTrace)
                return null;
            Dictionary<string, object> info = new Dictionary<string, object>();
            info["stacktrace"] = GetTrace("stacktrace");
            return info;
        }

        public override string GetFormattedMethodName()
        {
            string sql = SqlQuery;
            // Without captured SQL, the base method name is used unchanged.
            if (string.IsNullOrEmpty(sql))
                return base.GetFormattedMethodName();

            StringBuilder sb = new StringBuilder(sql);
            if (!string.IsNullOrEmpty(Host))
                sb.Append(" [").Append(Host).Append("]");
            if (Exception != null)
                sb.Append(" Error: ").Append(Exception.ExceptionType);
            // For a call repeated in a loop, the average uses exclusive time: 120 ms over 3 loops
            // appends " [3 Times - Avg 40 ms]".
            if (LoopCount > 1)
                sb.AppendFormat(" [{0} Times - Avg {1} ms]", LoopCount, ExclusiveDurationInMilliSeconds / LoopCount);
            return sb.ToString();
        }

        /// <summary>
        /// The transaction's own metric is recorded only by a root command; every command adds its
        /// time to the DB metrics of its operation and table.
        /// </summary>
        public override void TrackMetric(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
            if (IsRootTracker)
                base.TrackMetric(transactionMetricData, config);
            try
            {
                IQueryInfo query = QueryInfo;
                // A statement that was not parsed, or has no recognised operation, adds no DB
                // metrics at all.
                if (query == null || string.IsNullOrEmpty(query.Operation))
                    return;
                string all = MetricConstants.DB + MetricConstants.SPLITTER;
                RecordDbMetric(transactionMetricData.MetricDataDBAllMapGlobal,
                    all + MetricConstants.ALL_DB_OPERATIONS + MetricConstants.SPLITTER + MetricConstants.ALL_DB_TABLES);
                RecordDbMetric(transactionMetricData.MetricDataDBOperationGlobalMap,
                    all + query.Operation + MetricConstants.SPLITTER + MetricConstants.ALL_DB_TABLES);
                // A statement with an operation but no table fills only the two application-wide
                // maps.
                if (!string.IsNullOrEmpty(query.Table))
                    RecordDbMetric(transactionMetricData.MetricDataDBMapIndividual,
                        all + query.Operation + MetricConstants.SPLITTER + query.Table);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at DbCommandTracker TrackMetric: {0}", ex.ToString());
            }
        }

        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            // Counts the call as SQL on top of whatever the base class counts.
            trackerCountData.IncrementSqlCount();
        }

        public override void Release()
        {
            dbCommand = null;
            base.Release();
        }

        private void RecordDbMetric(System.Collections.Concurrent.ConcurrentDictionary<string, IMetricData> map, string key)
        {
            // The metric for a key is created on first use and reused after that, so each command
            // adds one sample of its full duration to it.
            IMetricData metricData = map.GetOrAdd(key, k => MetricDataFactory.Instance.CreateResponseTimeMetricData(MetricConstants.TIME));
            metricData.RecordData(DurationInMilliSeconds);
        }

        private static IDictionary<string, object> ReadParameters(IDbCommand command)
        {
            // An empty parameter collection returns null rather than an empty dictionary.
            if (command.Parameters == null || command.Parameters.Count == 0)
                return null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            foreach (object p in command.Parameters)
            {
                IDataParameter parameter = p as IDataParameter;
                if (parameter != null && !string.IsNullOrEmpty(parameter.ParameterName))
                    parameters[parameter.ParameterName] = parameter.Value == DBNull.Value ? null : parameter.Value;
            }
            return parameters;
        }
    }
}
