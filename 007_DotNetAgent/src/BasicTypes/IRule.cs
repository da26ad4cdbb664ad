/*
 * A rule with a Hashtable context, an executed flag and ExecuteRule.
 */
namespace DotNetAgent.BasicTypes
{
    using System.Collections;

    public interface IRule
    {
        Hashtable Context { get; }

        bool IsExecuted { get; }

        void ExecuteRule();
    }
}
