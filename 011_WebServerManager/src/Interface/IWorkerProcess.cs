/*
 * Read-only view of a worker process: its pool, its process id and its application domain names.
 */
using System.Collections.Generic;

namespace WebServerManager.Interface
{
    public interface IWorkerProcess
    {
        string ApplicationPool { get; }
        int ProcessId { get; }
        IEnumerable<string> ApplicationDomains { get; }
        void Clear();
    }
}
