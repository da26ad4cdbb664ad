/*
 * Builds QueryInfo objects from SQL text and checks what the DB tracker would report: Parsed joins
 * the lowercase operation and table with a slash, the fourth constructor argument turns literal
 * masking on, and IsQueryNormal turns false without a table or past MaxQueryLength.
 */
using System.Data;
using DotNetAgent.Trackers.db;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The statement parsing the DB tracker reports SQL with: operation and table per statement
    /// kind, literal masking, and what counts as not normal.
    /// </summary>
    public class SqlParsingTests
    {
        private static string Parsed(string sql, CommandType type = CommandType.Text)
        {
            QueryInfo info = new QueryInfo(sql, "shop", type, true);
            return info.Operation + "/" + info.Table;
        }

        [Fact]
        public void EachStatementKindGivesItsOperationAndTable()
        {
            // The outer FROM table is reported, not the subquery's or the JOIN's, with its schema
            // prefix kept.
            Assert.Equal("select/dbo.orders", Parsed("SELECT o.id, (SELECT MAX(x) FROM audit a) FROM dbo.Orders o JOIN items i ON i.oid = o.id"));
            Assert.Equal("select/order details", Parsed("select * from [Order Details] where id=@id"));
            Assert.Equal("insert/customers", Parsed("INSERT INTO Customers (name) VALUES ('a')"));
            Assert.Equal("update/customers", Parsed("UPDATE \"Customers\" SET name = 'b' WHERE id = 1"));
            Assert.Equal("delete/customers", Parsed("DELETE FROM Customers WHERE id = 1"));
            Assert.Equal("delete/customers", Parsed("DELETE Customers WHERE id = 1"));
            Assert.Equal("merge/stock", Parsed("MERGE INTO stock s USING incoming i ON s.id = i.id"));
            Assert.Equal("exec/dbo.getorders", Parsed("EXEC dbo.GetOrders @id = 5"));
            // For a stored procedure command the text is the procedure name and the operation
            // becomes exec.
            Assert.Equal("exec/dbo.getorders", Parsed("dbo.GetOrders", CommandType.StoredProcedure));
            // With a CTE the main SELECT's table is reported, not the CTE's own name.
            Assert.Equal("select/orders", Parsed("WITH recent AS (SELECT id FROM log) SELECT * FROM orders WHERE id IN (SELECT id FROM recent)"));
            Assert.Equal("create/items", Parsed("CREATE TABLE IF NOT EXISTS items (id INTEGER)"));
            Assert.Equal("truncate/items", Parsed("TRUNCATE TABLE items"));
            // Leading block and line comments and an opening parenthesis are passed over before
            // the keyword.
            Assert.Equal("select/orders", Parsed("/* report */ -- daily\n(SELECT 1 FROM orders)"));
        }

        [Fact]
        public void ParameterisedTextHidesLiteralsButKeepsNamesAndParameters()
        {
            // Mixes a doubled quote, an N'' string, an exponent, a hex literal, a parameter, a
            // bracketed name and a line comment.
            string sql = "SELECT * FROM t1 WHERE name = 'O''Brien' AND id = 42 AND code = N'x' AND price > 1.5e3 AND p = @p1 AND [col 2] = 0x1F -- 'note'";

            // Only literals become ?; @p1 and [col 2] stay and the trailing comment is dropped.
            Assert.Equal("SELECT * FROM t1 WHERE name = ? AND id = ? AND code = ? AND price > ? AND p = @p1 AND [col 2] = ?",
                new QueryInfo(sql, "shop", CommandType.Text, true).Sql);
            // With masking off the text is kept exactly, comment included.
            Assert.Equal(sql, new QueryInfo(sql, "shop", CommandType.Text, false).Sql);
        }

        [Fact]
        public void UnreadableOrOverlongStatementsAreNotNormal()
        {
            QueryInfo normal = new QueryInfo("select * from t", "db", CommandType.Text, true);
            QueryInfo noTable = new QueryInfo("SET NOCOUNT ON", "db", CommandType.Text, true);
            // The ones alone fill MaxQueryLength, so the whole statement exceeds it.
            string longSql = "select * from t where id in (" + new string('1', QueryInfo.MaxQueryLength) + ")";
            QueryInfo overlong = new QueryInfo(longSql, "db", CommandType.Text, false);

            Assert.True(normal.IsQueryNormal);
            Assert.Equal("set", noTable.Operation);
            Assert.False(noTable.IsQueryNormal);
            Assert.False(overlong.IsLengthNormal);
            Assert.False(overlong.IsQueryNormal);
            Assert.Equal(QueryInfo.MaxQueryLength, overlong.Sql.Length);
            Assert.Equal(-1, normal.RecordsAffected);
        }
    }
}
