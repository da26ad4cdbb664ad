/*
 * Adds SQL details to IException: procedure, line number, server and source.
 */
namespace DotNetAgent.BasicTypes.Exceptions
{
    public interface ISqlException : IException
    {
        string Procedure { get; }

        int LineNumber { get; }

        string Server { get; }

        string Source { get; }
    }
}
