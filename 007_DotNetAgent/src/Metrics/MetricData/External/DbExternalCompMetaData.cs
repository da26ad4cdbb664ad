/*
 * Adds a database name and user to external-component metadata. Both output paths write the base
 * fields first and these two after them. AddJSONObject appends the two values to the shared list,
 * while Write emits a second JSON array, such as ["sales","reader"], directly after the base
 * output.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers.db;
using System.IO;
using DotNetAgent.BasicTypes.Trackers;
using JSONAdaptor;

namespace DotNetAgent.Metrics.MetricData.External
{
    public class DbExternalCompMetaData : ExternalCompMetaData, IDbExternalCompMetaData
    {
        public String DbUser { get; private set; }
        public String DbName { get; private set; }

        public DbExternalCompMetaData(IConnectionInfo connectionInfo, String componentName)
            : base(connectionInfo, componentName)
        {
            // connectionInfo must implement IDbConnectionInfo; otherwise the as-cast gives null
            // and reading Database throws.
            DbName = (connectionInfo as IDbConnectionInfo).Database;
            DbUser = (connectionInfo as IDbConnectionInfo).DbUser;
        }

        public DbExternalCompMetaData(String server, String ipAddress, Int32 port, String callType, String dbName, String dbUser, String componentName)
            : base(server, ipAddress, port, callType, componentName)
        {
            DbName = dbName;
            DbUser = dbUser;
        }

        public override void AddJSONObject(System.Collections.Generic.IList<Object> jsonList)
        {
            base.AddJSONObject(jsonList);
            jsonList.Add(DbName);
            jsonList.Add(DbUser);
        }

        public override void Write(TextWriter writer)
        {
            base.Write(writer);
            List<Object> items = new List<object>();

            items.Add(this.DbName);
            items.Add(this.DbUser);

            writer.Write(JSONFormatter.Instance.ToJSON(items));
        }
    }
}
