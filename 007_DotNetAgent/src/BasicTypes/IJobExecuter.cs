/*
 * A runnable job with a CanExecute flag that callers can test before Execute.
 */
namespace DotNetAgent.BasicTypes
{
    public interface IJobExecuter
    {
        void Execute();

        bool CanExecute { get; }
    }
}
