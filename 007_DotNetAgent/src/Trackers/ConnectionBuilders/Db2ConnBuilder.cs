/*
 * Works out the host and port of a DB2 connection from semicolon-separated key=value text, and
 * marks each call as external. BuildServer first parses the string given to the constructor. If
 * that yields no host, it parses the ConnectionString of the intercepted object, first as an
 * IDbCommand's connection and then as an IDbConnection. It records the first host it finds through
 * the base SetConnectionInfo. The two static parsers also work alone, one for host and port and
 * one for the database name.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Data;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class Db2ConnBuilder : ConnectionInfoBuilder
    {
        /// <summary>
        /// Port reported whenever the connection string supplies none.
        /// </summary>
        private static readonly int _defaultDb2Port = 50000;

        public Db2ConnBuilder(BasicTypes.IJointPointSignature signature, string connectionString)
            : base(signature)
        {
            RawConnectionString = connectionString;
            IsExternal = true;
        }

        public string RawConnectionString { get; private set; }

        public override void BuildServer()
        {
            try
            {
                string host = string.Empty;
                int port = _defaultDb2Port;

                if (!string.IsNullOrEmpty(RawConnectionString))
                    ParseConnectionString(RawConnectionString, out host, out port);

                // Each ParseConnectionString call resets both out values, so when a fallback
                // source is parsed its port replaces any port from the earlier attempt.
                if (string.IsNullOrEmpty(host))
                {
                    IDbCommand command = Signature.ThisObject as IDbCommand;
                    if (command != null && command.Connection != null)
                        ParseConnectionString(command.Connection.ConnectionString, out host, out port);
                }

                if (string.IsNullOrEmpty(host))
                {
                    IDbConnection connection = Signature.ThisObject as IDbConnection;
                    if (connection != null)
                        ParseConnectionString(connection.ConnectionString, out host, out port);
                }

                // When no source yields a host, nothing is recorded and ConnectionInfo keeps
                // whatever it held.
                if (!string.IsNullOrEmpty(host))
                    SetConnectionInfo(host, port);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Db2ConnBuilder.BuildServer Ex: {0}", e.ToString());
            }
        }

        public override void BuildComponent()
        {
            ComponentName = Signature.ComponentName;
        }

        public static void ParseConnectionString(string connectionString, out string host, out int port)
        {
            host = string.Empty;
            port = _defaultDb2Port;
            if (string.IsNullOrEmpty(connectionString))
                return;

            string[] parts = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int separatorIndex = part.IndexOf('=');
                if (separatorIndex < 0)
                    continue;

                string key = part.Substring(0, separatorIndex).Trim().ToLowerInvariant();
                string value = part.Substring(separatorIndex + 1).Trim();

                // Host-style keys may carry a port after the last colon. "Server=db2srv:50001"
                // gives host db2srv and port 50001. A value whose text after the last colon is not
                // a number, or whose only colon is at index 0, is kept whole as the host.
                if (key == "server" || key == "hostname" || key == "host") // No I18N
                {
                    int colonIndex = value.LastIndexOf(':');
                    int parsedPort;
                    if (colonIndex > 0 && int.TryParse(value.Substring(colonIndex + 1), out parsedPort))
                    {
                        host = value.Substring(0, colonIndex);
                        port = parsedPort;
                    }
                    else
                    {
                        host = value;
                    }
                }
                else if (key == "port") // No I18N
                {
                    // Pairs are applied in order, so a later Port key overrides a port taken from
                    // a host value.
                    int.TryParse(value, out port);
                }
                else if (key == "database" && string.IsNullOrEmpty(host)) // No I18N
                {
                    // A database value fills host only while no host key has been seen; a host key
                    // later in the string still overwrites it.
                    host = value;
                }
            }
        }

        public static string ParseDatabaseName(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return string.Empty;

            string[] parts = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                int separatorIndex = part.IndexOf('=');
                if (separatorIndex < 0)
                    continue;

                string key = part.Substring(0, separatorIndex).Trim().ToLowerInvariant();
                // The first matching key wins, so "Server=h;Initial Catalog=Sales" gives Sales;
                // keys are compared trimmed and lower-cased.
                if (key == "database" || key == "initial catalog" || key == "db") // No I18N
                    return part.Substring(separatorIndex + 1).Trim();
            }
            return string.Empty;
        }
    }
}
