/*
 * A transaction's name and details, taken from a transaction and a configuration manager, plus a
 * string-to-int external component map; it is written as JSON and can be cleared.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.JSON;
using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITransactionDetails : IJSONWriter
    {
        string TransactionName { get; }

        void SetTransactionDetails(ITransaction transaction, IConfigurationManager configManager);
        void SetExternalCompMap(IDictionary<string,int> externalComponentMap);

        void Clear();
    }
}
