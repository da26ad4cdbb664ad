/*
 * Ranks name sources: higher values override lower ones, and custom names always apply.
 */
namespace DotNetAgent.Sequences
{
    public enum TransactionNamePriority
    {
        Framework = 0,
        MVC,
        CustomTransactionName
    }
}
