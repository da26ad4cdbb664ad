/*
 * Declares a marker attribute with no properties or behavior.
 */
using System;

namespace DotNetAgent.Api
{
    public class DotNetAgentApiAttribute : System.Attribute
    {
        public DotNetAgentApiAttribute() { }
    }

}
