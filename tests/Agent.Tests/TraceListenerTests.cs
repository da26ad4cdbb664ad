/*
 * Feeds the trace listener CustomTracker-style JSON messages in pieces amid other text, and checks
 * that a start opens a transaction with a root tracker named from this, cn and mn, and that a
 * stoperror for that join point marks the root with an exception.
 */
using DotNetAgent.ApiImpl;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Transactions;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The agent's reading of what the public API's CustomTracker writes to Trace.
    /// </summary>
    public class TraceListenerTests
    {
        [Fact]
        public void StartWrittenInPiecesOpensACustomTrackerAndStopErrorMarksIt()
        {
            CalteRioTraceListener listener = new CalteRioTraceListener();
            try
            {
                // A stray brace in plain text comes first; the real message is then split over two
                // writes.
                listener.Write("log text {not the api ");
                listener.WriteLine(string.Empty);
                listener.Write("{\"ai\":\"st");
                listener.Write("art\",\"this\":\"Shop.Orders\",\"cn\":\"Orders\",\"mn\":\"Save\"}");

                ITransaction transaction = TransactionService.GetCurrentTransaction();
                ITracker root = transaction.TransactionMetaData.RootTracker;
                Assert.Equal("Shop.Orders.Orders.Save", root.Signature.MethodName);
                Assert.Equal("shop.orders.orders.save", transaction.TransactionMetaData.TransactionName.RawTransactionName);

                // Two messages on one line; the stop names another join point.
                listener.WriteLine("{\"ai\":\"stop\",\"jp\":\"Other.Job\",\"et\":\"1\"}{\"ai\":\"stoperror\",\"jp\":\"Shop.Orders.Orders.Save\",\"et\":\"2.5\"}");
                Assert.NotNull(root.Exception);
            }
            finally
            {
                TransactionService.RemoveOutstandingTransactions();
            }
        }
    }
}
