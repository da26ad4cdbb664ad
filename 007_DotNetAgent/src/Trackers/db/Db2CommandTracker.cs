/*
 * Instruments DB2 commands and DB2 transaction calls and links them through
 * Db2ActiveTransactionStore. A Db2TransactionTracker created for BeginTransaction registers itself
 * under a connection identity hash. A Db2CommandTracker built afterwards hashes its command's
 * connection the same way and, on a hit, copies the transaction's SpanId into TransactionSpanId.
 * Commit, a Rollback without a savepoint name, or Release of the BeginTransaction tracker removes
 * the entry, so commands built after that are no longer bound. Connection details, isolation level
 * and rows affected are read by reflection, with the looked-up members cached in static fields
 * shared by all instances.
 */
#region

using System;
using System.Data;
using System.Reflection;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Managers;

#endregion

namespace DotNetAgent.Trackers.db
{
    /// <summary>
    /// Adds two DB2-specific steps to the generic command tracker: binding to an in-flight
    /// transaction at construction, and reading rows affected at Finish.
    /// </summary>
    public class Db2CommandTracker : DbCommandTracker
    {
        // Cached lookup of the DB2 command's m_iRowsAffected field.
        private static FieldInfo _rowsAffectedField;
        /// <summary>
        /// Serializes the first lookup of _rowsAffectedField across threads.
        /// </summary>
        private static readonly object _fieldLock = new object();
        /// <summary>
        /// Held weakly so the tracker does not keep the provider's command object alive; Finish
        /// skips rows affected once it has been collected.
        /// </summary>
        private WeakReference _db2CommandRef;

        /// <summary>
        /// Stays null unless the constructor finds an active transaction on the command's
        /// connection.
        /// </summary>
        public override string TransactionSpanId { get; protected set; }

        public Db2CommandTracker(
            ITransactionTrackerState transaction,
            IJointPointSignature signature,
            IMetricManager metricManager,
            float sqlTraceT,
            bool canCaptureSql,
            bool parameterised)
            : base(transaction, signature, metricManager, sqlTraceT, canCaptureSql, parameterised)
        {
            // Marked as an external call whether or not binding succeeds.
            HasExternalCall = true;
            if (signature.ThisObject != null)
                _db2CommandRef = new WeakReference(signature.ThisObject);
            // Binding happens only here, so a command created before BeginTransaction, or after
            // the transaction was unregistered, keeps a null span id.
            TryBindToActiveTransaction(signature);
        }

        /// <summary>
        /// Reparents this command under an in-flight DB2 transaction on the same
        /// connection, if one exists, by taking over the transaction's span id.
        /// </summary>
        private void TryBindToActiveTransaction(IJointPointSignature signature)
        {
            try
            {
                var dbCommand = signature.ThisObject as IDbCommand;
                // Commands without a connection, and objects that are not IDbCommand, stay
                // unbound.
                if (dbCommand?.Connection == null)
                    return;

                // RuntimeHelpers.GetHashCode gives the identity hash and ignores any GetHashCode
                // override, so the key depends on the instance rather than its state, the same way
                // Db2TransactionTracker computes ConnectionIdentity.
                int connId = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(dbCommand.Connection);
                Db2TransactionTracker activeTxn = Db2ActiveTransactionStore.GetActive(connId);
                if (activeTxn != null)
                {
                    // Only the span id is copied; no reference to the transaction tracker is kept.
                    TransactionSpanId = activeTxn.SpanId;
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.DebugFormat(
                        "Db2CommandTracker: bound '{0}' to transaction span {1}",
                        signature.MethodName, TransactionSpanId);
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat(
                    "Db2CommandTracker.TryBindToActiveTransaction Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Rows affected are stored in QueryInfo before base.Finish runs, so the base completion
        /// sees the value.
        /// </summary>
        public override void Finish()
        {
            TrySetRowsAffectedFromDb2Command();
            base.Finish();
        }

        /// <summary>
        /// Reads DB2's native m_iRowsAffected field from the tracked DB2 command and feeds it
        /// into this command's QueryInfo.RecordsAffected. Negative values are not reported.
        /// </summary>
        private void TrySetRowsAffectedFromDb2Command()
        {
            if (_db2CommandRef == null || !_db2CommandRef.IsAlive) return;
            object dbCommand = _db2CommandRef.Target;
            if (dbCommand == null) return;
            try
            {
                // The field is looked up on the command's runtime type, and the first non-null
                // result is cached and reused for every later type.
                FieldInfo field = GetRowsAffectedField(dbCommand.GetType());
                if (field == null) return;
                object rawValue = field.GetValue(dbCommand);
                // The field may be long or int; negative values such as -1 and any other type are
                // skipped. For example, a raw 42L records 42 after narrowing to int.
                if (rawValue is long rowsLong && rowsLong >= 0)
                    QueryInfo?.SetRecordsAffected((int)rowsLong);
                else if (rawValue is int rowsInt && rowsInt >= 0)
                    QueryInfo?.SetRecordsAffected(rowsInt);
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat(
                    "Db2CommandTracker.TrySetRowsAffectedFromDb2Command Ex: {0}", ex.ToString());
            }
        }

        private static FieldInfo GetRowsAffectedField(Type type)
        {
            // Double-checked locking; a null lookup is not cached, so a type without the field is
            // searched again on each Finish.
            if (_rowsAffectedField != null) return _rowsAffectedField;
            lock (_fieldLock)
            {
                if (_rowsAffectedField != null) return _rowsAffectedField;
                _rowsAffectedField = type.GetField("m_iRowsAffected",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            }
            return _rowsAffectedField;
        }

        public override void Release()
        {
            // Clears the weak reference, so a later Finish reports no rows affected.
            _db2CommandRef = null;
            base.Release();
        }
    }

    /// <summary>
    /// Tracks DB2 transaction methods (BeginTransaction, Commit, Rollback, SetSavepoint).
    /// Captures connection and transaction context.
    /// </summary>
    public class Db2TransactionTracker : DefaultTracker, DotNetAgent.BasicTypes.Trackers.db.IDbConnectionTracker
    {
        // Cached reflection lookup of the transaction's Connection property.
        private static PropertyInfo _connectionProperty;
        /// <summary>
        /// The type that the cached _connectionProperty belongs to; a lookup for a different type
        /// replaces both fields.
        /// </summary>
        private static Type _connectionPropertyOwnerType;
        private static readonly object _propLock = new object();

        /// <summary>
        /// Weak reference to the intercepted object, cleared in Release.
        /// </summary>
        private WeakReference _db2TransactionRef;

        // Transaction context
        public string TransactionOperation { get; private set; }
        /// <summary>
        /// Read from the provider's isolevel field; stays null for BeginTransaction, which skips
        /// that lookup.
        /// </summary>
        public string IsolationLevel { get; private set; }
        /// <summary>
        /// Set only for SetSavepoint and Rollback calls that pass an argument; whether it is empty
        /// decides if a Rollback ends the transaction.
        /// </summary>
        public string SavepointName { get; private set; }

        // Connection info
        public string ConnectionString { get; private set; }
        /// <summary>
        /// Host and Port come from Db2ConnBuilder.ParseConnectionString and stay unset when the
        /// connection string is empty.
        /// </summary>
        public string Host { get; private set; }
        public int Port { get; private set; }
        public string DatabaseName { get; private set; }

        // Connection identity (RuntimeHelpers.GetHashCode of the underlying DB2 connection)
        public int ConnectionIdentity { get; private set; }

        /// <summary>
        /// All context, including store registration, is captured here at construction; later calls
        /// only read the properties.
        /// </summary>
        public Db2TransactionTracker(
            ITransactionTrackerState transaction,
            IJointPointSignature signature,
            IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
            Initialize(signature);
        }

        // A nested call of the same method on the same object is dropped.
        public override int CallStackPush()
        {
            // Drops a tracker whose parent is a Db2TransactionTracker for the same method name on
            // the same object, for example one Commit overload calling another. It marks the inner
            // tracker droppable and returns -1 instead of pushing it.
            if (ParentTracker is Db2TransactionTracker parentDb2 &&
                Signature?.ThisObject != null &&
                ReferenceEquals(Signature?.ThisObject, parentDb2.Signature?.ThisObject) &&
                string.Equals(Signature?.MethodName, parentDb2.Signature?.MethodName, StringComparison.Ordinal))
            {
                CanDropTracker = true;
                return -1;
            }

            return base.CallStackPush();
        }

        private void Initialize(IJointPointSignature signature)
        {
            try
            {
                // The operation is the text after the last dot; for example,
                // IBM.Data.Db2.DB2Transaction.Commit gives Commit. Every later branch compares it
                // by exact string.
                TransactionOperation = ParseOperationFromMethodName(signature.MethodName);
                object transactionObj = signature.ThisObject;
                // Without a target object, only TransactionOperation is set: no connection info,
                // no external-call flag and no store change.
                if (transactionObj == null) return;

                _db2TransactionRef = new WeakReference(transactionObj);

                if (TransactionOperation == "BeginTransaction")
                {
                    // For BeginTransaction, the identity is the hash of the intercepted object
                    // itself, while other operations hash the object returned by its Connection
                    // property. Registration and lookups only meet when both resolve to the same
                    // instance.
                    ConnectionIdentity = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(transactionObj);
                    ExtractConnectionInfo(transactionObj);
                }
                else
                {
                    // Extract isolation level via reflection
                    FieldInfo isoField = transactionObj.GetType().GetField("isolevel", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    // A missing field leaves IsolationLevel null, and a null field value becomes
                    // empty.
                    if (isoField != null)
                        IsolationLevel = isoField.GetValue(transactionObj)?.ToString() ?? string.Empty;

                    // Extract connection info from the transaction's connection
                    PropertyInfo connProperty = GetConnectionProperty(transactionObj.GetType());
                    if (connProperty != null)
                    {
                        object dbConnection = connProperty.GetValue(transactionObj);
                        if (dbConnection != null)
                        {
                            // If the Connection property is missing or returns null,
                            // ConnectionIdentity stays 0, so Commit and Rollback leave the store
                            // untouched.
                            ConnectionIdentity = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(dbConnection);
                            ExtractConnectionInfo(dbConnection);
                        }
                    }
                }

                // Extract savepoint name
                if ((TransactionOperation == "SetSavepoint" || TransactionOperation == "Rollback")
                    && signature.MethodArgs != null && signature.MethodArgs.Count > 0)
                {
                    // Method arguments are weak references, and a collected argument yields an
                    // empty name. For example, Rollback("sp1") keeps the transaction registered,
                    // while Rollback() with no argument unregisters it.
                    object savepointObj = signature.MethodArgs[0].IsAlive ? signature.MethodArgs[0].Target : null;
                    SavepointName = savepointObj?.ToString() ?? string.Empty;
                }

                HasExternalCall = true;

                // Register the transaction so commands executed on this connection
                // while it is in flight are parented under it.
                if (TransactionOperation == "BeginTransaction")
                {
                    // Zero means no identity was found; Register ignores zero as well.
                    if (ConnectionIdentity != 0)
                        Db2ActiveTransactionStore.Register(ConnectionIdentity, this);
                }
                else if (TransactionOperation == "Commit" ||
                         (TransactionOperation == "Rollback" && string.IsNullOrEmpty(SavepointName)))
                {
                    // Full commit or full (non-savepoint) rollback ends the transaction.
                    Db2ActiveTransactionStore.Unregister(ConnectionIdentity);
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat(
                    "Db2TransactionTracker.Initialize Ex: {0}", ex.ToString());
            }
        }

        private void ExtractConnectionInfo(object db2Connection)
        {
            try
            {
                // Members are found by name on the runtime type, so any connection exposing
                // ConnectionString and Database works; a missing member leaves its field unset.
                PropertyInfo connStrProp = db2Connection.GetType().GetProperty("ConnectionString", BindingFlags.Public | BindingFlags.Instance);
                if (connStrProp != null)
                    ConnectionString = connStrProp.GetValue(db2Connection)?.ToString() ?? string.Empty;

                PropertyInfo dbProp = db2Connection.GetType().GetProperty("Database", BindingFlags.Public | BindingFlags.Instance);
                if (dbProp != null)
                    DatabaseName = dbProp.GetValue(db2Connection)?.ToString() ?? string.Empty;

                // Fall back to the static parser when the Database property is empty
                if (string.IsNullOrEmpty(DatabaseName) && !string.IsNullOrEmpty(ConnectionString))
                    DatabaseName = DotNetAgent.Trackers.ConnectionBuilders.Db2ConnBuilder.ParseDatabaseName(ConnectionString);

                if (!string.IsNullOrEmpty(ConnectionString))
                {
                    string host;
                    int port;
                    // Parsing runs only on a non-empty string, so Port stays 0 for connections
                    // without one.
                    DotNetAgent.Trackers.ConnectionBuilders.Db2ConnBuilder.ParseConnectionString(ConnectionString, out host, out port);
                    Host = host;
                    Port = port;
                }
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat(
                    "Db2TransactionTracker.ExtractConnectionInfo Ex: {0}", ex.ToString());
            }
        }

        private static string ParseOperationFromMethodName(string methodName)
        {
            // "IBM.Data.Db2.DB2Transaction.BeginTransaction" -> "BeginTransaction"
            if (string.IsNullOrEmpty(methodName)) return string.Empty;
            // A name without a dot is returned whole, and null or empty input gives an empty
            // operation that matches no branch.
            int lastDot = methodName.LastIndexOf('.');
            return lastDot >= 0 ? methodName.Substring(lastDot + 1) : methodName;
        }

        /// <summary>
        /// Returns the Connection property of the given transaction type, preferring one
        /// that is not interface-typed, and caches the result for the last type looked up.
        /// </summary>
        private static PropertyInfo GetConnectionProperty(Type type)
        {
            // Caches one property for the most recent type only, so alternating between two
            // transaction types repeats the reflection scan each time.
            if (_connectionProperty != null && _connectionPropertyOwnerType == type) return _connectionProperty;
            lock (_propLock)
            {
                if (_connectionProperty != null && _connectionPropertyOwnerType == type) return _connectionProperty;
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                PropertyInfo pick = null;
                // The first pass skips interface-typed Connection properties, so a Connection
                // property of concrete type is chosen over one typed as an interface.
                foreach (PropertyInfo p in properties)
                {
                    if (!string.Equals(p.Name, "Connection", StringComparison.Ordinal)) continue;
                    if (p.PropertyType.IsInterface) continue;
                    pick = p;
                    break;
                }
                // The fallback accepts an interface-typed Connection. If none exists, null is
                // stored and the scan repeats on the next call.
                if (pick == null)
                {
                    foreach (PropertyInfo p in properties)
                    {
                        if (string.Equals(p.Name, "Connection", StringComparison.Ordinal))
                        {
                            pick = p;
                            break;
                        }
                    }
                }
                _connectionProperty = pick;
                _connectionPropertyOwnerType = type;
            }
            return _connectionProperty;
        }

        // CallerInfo returns the caller-info values of this tracker:
        // db_opn, isolationLevel, savepointName, connectionId.
        public override object CallerInfo()
        {
            // Only non-empty values are added, and an empty dictionary becomes null. For example,
            // a Commit with isolation level ReadCommitted on identity 1234 yields db_opn,
            // isolationLevel and connectionId.
            var ci = new System.Collections.Generic.Dictionary<string, object>();
            if (!string.IsNullOrEmpty(TransactionOperation))
                ci["db_opn"] = TransactionOperation;
            if (!string.IsNullOrEmpty(IsolationLevel))
                ci["isolationLevel"] = IsolationLevel;
            if (!string.IsNullOrEmpty(SavepointName))
                ci["savepointName"] = SavepointName;
            if (ConnectionIdentity != 0)
                ci["connectionId"] = ConnectionIdentity;
            return ci.Count > 0 ? ci : null;
        }

        public override string GetFormattedMethodName()
        {
            var sb = new System.Text.StringBuilder();
            // For example, Rollback with savepoint sp1 on host h1 and no isolation level formats
            // as DB2Transaction.Rollback() [savepoint: sp1] [h1].
            sb.AppendFormat("DB2Transaction.{0}()", TransactionOperation);

            if (!string.IsNullOrEmpty(IsolationLevel))
                sb.AppendFormat(" [isolation: {0}]", IsolationLevel);

            if (!string.IsNullOrEmpty(SavepointName))
                sb.AppendFormat(" [savepoint: {0}]", SavepointName);

            if (!string.IsNullOrEmpty(Host))
                sb.AppendFormat(" [{0}]", Host);

            return sb.ToString();
        }

        public override void TrackMetric(
            DotNetAgent.BasicTypes.Sequences.ITransactionMetricData transactionMetricData,
            DotNetAgent.BasicTypes.Config.IAgentConfig config)
        {
            // Metrics are recorded only when this tracker is the root, so transaction calls nested
            // under another tracker add no metric of their own.
            if (IsRootTracker)
                base.TrackMetric(transactionMetricData, config);
        }

        public override void Release()
        {
            // Unregister removes whatever tracker is stored under this identity, not only this
            // one.
            if (TransactionOperation == "BeginTransaction")
                Db2ActiveTransactionStore.Unregister(ConnectionIdentity);

            // Releases the weak reference before the base cleanup runs.
            _db2TransactionRef = null;
            base.Release();
        }
    }
}
