/*
 * Implements the interceptor contract for a Mono.Cecil method without changing its body. Intercept
 * returns true whenever CheckAttribute reports false; otherwise it raises an "Already
 * Instrumented" notice through CecilController. Any exception inside Intercept is caught and
 * returns the current result. Remove deletes a marker attribute from the method.
 */
using System;
using Mono.Cecil;
using DotNetAgent.CecilInstrumentation.Common;

namespace DotNetAgent.CecilInstrumentation
{
    internal class AddFinallyMethodInterceptor : IMethodInterceptor
    {
        MethodDefinition method;

        public AddFinallyMethodInterceptor(MethodDefinition methodToBeInstrumented)
        {
            method = methodToBeInstrumented;
        }

        public bool Intercept()
        {
            bool hasbeenIntercepted = false;
            try
            {
                if (!CheckAttribute())
                {
                    hasbeenIntercepted = true;
                }
                else
                {
                    CecilController.Instance.RaiseNotify("Already Instrumented");
                }
            }
            catch (Exception)
            {
            }
            return hasbeenIntercepted;
        }

        private bool CheckAttribute()
        {
            return false;
        }

        public void Remove()
        {
            // Only the first attribute with the short name DotNetAgentFinallyAttribute is removed,
            // whatever its namespace; with no match the attributes are left as they are.
            int index = -1;
            int customAttrCount = method.CustomAttributes.Count;
            for (int i = 0; i < customAttrCount; i++)
            {
                if (method.CustomAttributes[i].AttributeType.Name == "DotNetAgentFinallyAttribute")
                {
                    index = i;
                    break;
                }
            }
            if (index >= 0)
            {
                method.CustomAttributes.RemoveAt(index);
            }
        }
    }
}
