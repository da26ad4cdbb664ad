/*
 * Enums for the transaction naming priority and for web versus background transactions.
 */
namespace DotNetAgent.Transactions
{
    public enum TransactionNamePriority
    {
		Framework,

		MVC,

		CustomTransactionName
	}

    public enum TransactionType
    {
        Web,

        BackGround
    }
}
