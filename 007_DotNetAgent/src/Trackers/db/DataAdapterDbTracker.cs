/*
 * Tracks a data adapter call as a database command by extracting the command the adapter holds and
 * filling the fields inherited from DbCommandTracker. Failures while doing so are logged and
 * swallowed, which leaves those fields unset.
 */
using System.Data;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using System;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.Trackers.db
{
    public class DataAdapterDbTracker : DbCommandTracker
    {
        public DataAdapterDbTracker(ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager, float sqlTraceT, bool canCaptureSql, bool parameterised)
            : base(transaction, signature, metricManager, sqlTraceT, canCaptureSql, parameterised)
        {
            try
            {
                var dbDataAdapter = signature.ThisObject as IDbDataAdapter;
                if (dbDataAdapter != null)
                {
                    IDbCommand command = null;

                    // The precedence is SelectCommand, then InsertCommand, then UpdateCommand; an
                    // adapter with none of these is logged and records no command.
                    if (dbDataAdapter.SelectCommand != null)
                    {
                        command = dbDataAdapter.SelectCommand;
                    }
                    else if (dbDataAdapter.InsertCommand != null)
                    {
                        command = dbDataAdapter.InsertCommand;
                    }
                    else if (dbDataAdapter.UpdateCommand != null)
                    {
                        command = dbDataAdapter.UpdateCommand;
                    }
                    else
                    {
                        AgentLogger.Instance.Log.Error("Invalid DataAdapter... ");
                    }

                    if (command != null)
                    {
                        CommandText = command.CommandText;
                        CommandType = command.CommandType;
                        // Held weakly so that the tracker does not keep the command alive on its
                        // own.
                        dbCommand = new WeakReference(command);

                        // The trace threshold is logged only when debug logging and
                        // ProtectedDebugMode are both on.
                        if (AgentLogger.Instance.Log.IsDebugEnabled && Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().ProtectedDebugMode)
                            AgentLogger.Instance.Log.DebugFormat("sqlTraceT is {0}.", sqlTraceT.ToString());
                        this.sqlTraceT = sqlTraceT;
                        this.canCaptureSql = canCaptureSql;

                        // The connection string and database name are taken only when the command
                        // has a connection attached.
                        if (command.Connection != null)
                        {
                            ConnectionString = command.Connection.ConnectionString;
                            databaseName = command.Connection.Database;
                        }
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.Error("DataAdapter is null. ThisObject may have been garbage collected.");
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }
    }
}
