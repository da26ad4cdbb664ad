/*
 * Contract for all-trace handling. Two ConnectToExporter overloads, keyed by protocol plus connect
 * response or by transaction name, return an untyped result, and CollectAllTrace takes one
 * transaction.
 */
namespace DotNetAgent.BasicTypes.AllTraces
{
    using DotNetAgent.BasicTypes.Protocol;
    using DotNetAgent.BasicTypes.Sequences;

    public interface ITraceProcessorService
    {
        object ConnectToExporter(ICommunicationProtocol communicationProtocol, object connectResponseInfo);

        object ConnectToExporter(string transactionName);

        void CollectAllTrace(ITransaction transaction);
    }
}
