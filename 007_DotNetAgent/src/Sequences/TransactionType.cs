/*
 * Transaction kinds: TransactionName maps Web to "http" and BackGround to a background prefix.
 */
namespace DotNetAgent.Sequences
{
    public enum TransactionType
    {
        Web=0,
        BackGround
    }
}
