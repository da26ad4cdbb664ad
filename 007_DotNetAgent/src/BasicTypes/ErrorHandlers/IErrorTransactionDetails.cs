/*
 * Per-transaction error details: extends the transaction details with a transaction count and a
 * call to increment it, and writes itself as JSON and through a protocol writer.
 */
namespace DotNetAgent.BasicTypes.ErrorHandlers
{
    using DotNetAgent.BasicTypes.JSON;
    using DotNetAgent.BasicTypes.Protocol;
    using DotNetAgent.BasicTypes.Sequences;

    public interface IErrorTransactionDetails : ITransactionDetails, IJSONWriter, IProtocolWriter
    {
        int TransactionCount { get; }

        void IncrementTransactionCount();
    }
}
