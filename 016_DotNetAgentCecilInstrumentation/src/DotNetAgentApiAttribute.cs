namespace DotNetAgent.CecilInstrumentation
{
    using System;
    

    /// <summary>
    /// DotNetAgentApiAttribute is to mark that method has been already instrumented
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DotNetAgentApiAttribute : Attribute
    {
        /// <summary>
        /// Parameterless, because the interceptor imports this constructor via Type.EmptyTypes.
        /// </summary>
        public DotNetAgentApiAttribute()
        {
        }
    }
}
