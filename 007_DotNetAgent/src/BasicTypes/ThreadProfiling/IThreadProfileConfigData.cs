/*
 * Exposes a long duration as a read-only property, written through a separate method.
 */
namespace DotNetAgent.BasicTypes.ThreadProfiling
{
    public interface IThreadProfileConfigData
    {
        long ThreadProfileDuration { get;}

        void SetThreadProfileDuration(long duration);

    }
}
