/*
 * Carries a server response string; Message stays the base default because nothing is passed to
 * base.
 */
using System;

namespace DotNetAgent.BasicTypes.Exceptions
{
    public class AgentWebException : Exception
    {
        private string response;

        public string Response { get { return response; } }

        public AgentWebException(string response)
        {
            this.response = response;
        }
    }
}
