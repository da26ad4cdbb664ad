#if !NET40
#endif
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class DatabaseConnBuilder : ConnectionInfoBuilder
    {
        private const int DEFAULT_SQL_PORT = 1433;

        private string connectionString = string.Empty;

        private Dictionary<string, int> defaultPortMap = new Dictionary<string, int>()
        {
            { "POSTGRESQL", 5432 }, 
            { "MYSQL", 3306 },
            { "ORACLE", 1521 },
            { "CASSANDRA", 9042 }
        };

        private int port = DEFAULT_SQL_PORT;

        public DatabaseConnBuilder(BasicTypes.IJointPointSignature signature, string connectionString)
            : base(signature)
        {
            if (!defaultPortMap.TryGetValue(signature.ComponentName, out port))
                port = DEFAULT_SQL_PORT;

            IsExternal = true;
            this.connectionString = connectionString;
        }

        public override void BuildServer()
        {
            try
            {
                SetServerDetails();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildServer in DatabaseConnBuilder : {0}", e.Message);
            }
        }

        public override void BuildComponent()
        {
            base.BuildComponent();
            if (ConnectionInfo != null && !string.IsNullOrEmpty(ConnectionInfo.HostNameOrIP)
                && ConnectionInfo.HostNameOrIP.EndsWith(".database.windows.net")) // No I18N
            {
                ComponentName = "AZURE_SQL";           // No I18N
            }
        }

        private void SetServerDetails()
        {
            try
            {
                string hostname = "UnknownHost";          // No I18N
                if (!string.IsNullOrEmpty(connectionString))
                {
                    var parsedConStr = ParseConnectionString(connectionString.ToLower());
                    if (parsedConStr != null)
                    {
                        if (parsedConStr.Count >= 3)
                        {
                            if (parsedConStr.ContainsKey("data source")) // No I18N
                                hostname = parsedConStr["data source"];// No I18N

                            if (parsedConStr.ContainsKey("server")) // No I18N
                                hostname = parsedConStr["server"];// No I18N
                            else if (parsedConStr.ContainsKey("node"))// No I18N
                                hostname = parsedConStr["node"];// No I18N
                            else if (parsedConStr.ContainsKey("nodes")) // No I18N
                                hostname = parsedConStr["nodes"];// No I18N
                            else if (parsedConStr.ContainsKey("servers")) // No I18N
                                hostname = parsedConStr["servers"];// No I18N
                            else if (parsedConStr.ContainsKey("contact points")) // No I18N
                                hostname = parsedConStr["contact points"];// No I18N

                            if (parsedConStr.ContainsKey("host"))  // No I18N
                                hostname = parsedConStr["host"];// No I18N

                            try
                            {
                                if (parsedConStr.ContainsKey("port")) // No I18N
                                    port = Convert.ToInt32(parsedConStr["port"]);// No I18N
                            }
                            catch (Exception caughtException)
                            {
                                AgentLogger.Instance.Log.ErrorFormat("Exception at Port : {0}", caughtException.ToString());
                            }
                        }
                    }
                }
                int resolvedPort = DEFAULT_SQL_PORT;
                hostname = ResolveHostName(hostname, out resolvedPort);
                port = resolvedPort != DEFAULT_SQL_PORT ? resolvedPort : port;

                SetConnectionInfo(hostname, port);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at ParseConnectionString : {0}", e.Message);
            }
        }

        private string ResolveHostName(string hostName, out int port)
        {
            port = DEFAULT_SQL_PORT;
            string hostname = hostName;
            try
            {
                string[] onlyWebHost = hostName.Split('\\');
                hostname = onlyWebHost[0];
                string[] newHostSplit = hostName.Split(':');
                if (newHostSplit.Length > 1)
                {
                    hostname = newHostSplit[1];
                    string[] newHostComma = hostname.Split(',');
                    hostname = newHostComma[0];
                    if (newHostComma.Length > 1)
                    {
                        int.TryParse(newHostComma[1], out port);
                    }
                }
            }
            catch { }
            return hostname;
        }

        private Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            Dictionary<string, string> connMap = null;
            if (!string.IsNullOrEmpty(connectionString))
            {
                string[] connDataArray = connectionString.Split(';');
                if (connDataArray != null && connDataArray.Length > 0)
                {
                    connMap = new Dictionary<string, string>();
                    foreach (string data in connDataArray)
                    {
                        string[] valueArray = data.Split(new char[] { '=' }, 2);
                        if (valueArray.Length > 1)
                            connMap.Add(valueArray[0].Trim().ToLower(), valueArray[1].Trim());
                    }
                }
            }
            return connMap;
        }
    }
}
