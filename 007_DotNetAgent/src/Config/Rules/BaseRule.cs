/*
 * Base for rules that derived classes run through ExecuteRule, reading their inputs from the
 * Context table. isSingleton lets a rule stop after its first success, which it records in
 * IsExecuted.
 */
using System.Collections;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Config.Rules
{
    public abstract class BaseRule : IRule
    {
        public abstract void ExecuteRule();

        public bool IsExecuted { get; protected set; }
        protected bool isSingleton = false;
        public BaseRule(bool isSingleton)
        {
            this.isSingleton = isSingleton;
            Context = new Hashtable();
        }


        public Hashtable Context { get; private set; }
    }
}
