/*
 * Event data pairing an assembly path with an Snk string, both set only in the constructor.
 */
namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class SnkEventArgs : System.EventArgs
    {
        public SnkEventArgs(string assemblyPath, string snk)
        {
            Snk = snk;
            AssemblyPath = assemblyPath;
        }

        public string Snk { get; private set;}

        public string AssemblyPath { get; private set; }
    }
}
