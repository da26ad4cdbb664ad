/*
 * Holds prefixed, original and raw forms of a transaction name; TrySet takes a priority, and
 * normalization either runs in place or is given a ready result.
 */
using DotNetAgent.Transactions;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITransactionName
    {
        string PrefixedTransactionName { get; }
        string OriginalTransactionName { get; }
        string RawTransactionName { get; }

        void TrySet(string transactionName, TransactionNamePriority transactionPriority);

        void NormalizeTransactionName();

        void SetNormalizedTransactionName(string transactionName);
    }
}
