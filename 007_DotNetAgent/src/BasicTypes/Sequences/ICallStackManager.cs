/*
 * Stack of integer ids; TryPeek returns int?, so callers must handle a null result.
 */
namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ICallStackManager
    {
        void Push(int uniqueId);
        void TryPop(int uniqueId, int? parentId);

        int? TryPeek();

        void Clear();
    }
}
