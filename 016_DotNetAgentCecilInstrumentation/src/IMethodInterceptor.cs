/*
 * Intercept reports whether a method was instrumented; Remove deletes its marker attribute.
 */
namespace DotNetAgent.CecilInstrumentation
{
    public interface IMethodInterceptor
    {
        bool Intercept();

        void Remove();
    }
}
