/*
 * Times one SQL UPDATE under a custom root tracker in a background transaction, then checks the
 * masked query text, the tracker's place in the trace, the SQL count, the three DB metric keys
 * filled by the transaction's metric pass, and an unmasked capture of the same command.
 */
using System.Data;
using System.Data.SqlClient;
using DotNetAgent;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.db;
using DotNetAgent.Transactions;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// A command timed inside a transaction, as DbCommandFactory starts it: what the trace shows
    /// of it and which DB metrics the transaction's metric pass records.
    /// </summary>
    public class DbCommandTrackerTests
    {
        [Fact]
        public void CommandInATransactionIsReportedMaskedAndCountedPerOperationAndTable()
        {
            Transaction transaction = new Transaction(false, new DotNetAgent.Util.Timer());
            transaction.SetTransactionName("Nightly.Import", TransactionType.BackGround, TransactionNamePriority.CustomTransactionName);
            CustomMethodTracker root = new CustomMethodTracker(transaction, new JointPointSignature(this, "Nightly.Import", "Import", "POCO"), null);

            SqlCommand command = new SqlCommand("UPDATE stock SET qty = 5 WHERE sku = 'A-1' AND id = @id");
            command.Parameters.AddWithValue("@id", 7);
            DbCommandTracker tracker = new DbCommandTracker(transaction, new JointPointSignature(command, "System.Data.SqlClient.SqlCommand.ExecuteNonQuery", string.Empty, "SQL"), null, 60000f, true, true);
            tracker.End();

            // Both literals, 5 and 'A-1', become ?, while the named parameter @id is left as
            // written.
            Assert.Equal("UPDATE stock SET qty = ? WHERE sku = ? AND id = @id", tracker.SqlQuery);
            Assert.StartsWith("UPDATE stock SET qty = ?", tracker.GetFormattedMethodName());
            Assert.Null(tracker.CommandParameters);
            // No parent is passed to the command tracker, yet it ends up as root's first child, so
            // it is placed under the tracker already open in the same transaction.
            Assert.Same(tracker, root.Children[0]);
            Assert.Equal(1, transaction.ComponentCountManager.CapturedTrackerCountInfo.SqlCount);

            // The metric pass turns the ended tracker into the DB metrics read below. The
            // operation update and the table stock come from the command text, so one command
            // counts 1 under db/all/all, db/update/all and db/update/stock.
            transaction.TransactionMetricData.TrackCompositeMetricData();

            ITransactionMetricData metrics = transaction.TransactionMetricData;
            Assert.Equal(1, ((IResponseTimeMetricData)metrics.MetricDataDBAllMapGlobal["db/all/all"]).Count);
            Assert.Equal(1, ((IResponseTimeMetricData)metrics.MetricDataDBOperationGlobalMap["db/update/all"]).Count);
            Assert.Equal(1, ((IResponseTimeMetricData)metrics.MetricDataDBMapIndividual["db/update/stock"]).Count);

            // Unparameterised capture keeps the text and reads the parameter values.
            DbCommandTracker raw = new DbCommandTracker(transaction, new JointPointSignature(command, "ExecuteNonQuery", string.Empty, "SQL"), null, 60000f, true, false);
            Assert.Equal(command.CommandText, raw.SqlQuery);
            // Parameter values are keyed by their name including the @ sign, so the bound 7 is
            // found under "@id".
            Assert.Equal(7, raw.CommandParameters["@id"]);
        }
    }
}
