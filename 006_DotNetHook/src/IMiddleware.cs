namespace DotNetHook
{
    // What the host (the native profiler's injected call) asks of the hook before the first agent type is used.
    public interface IMiddleware
    {
        void SetupAppDomain();
    }
}
