/*
 * Holds one worker process's id, its application pool and the application domain names running in
 * it.
 */
using System.Collections.Generic;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    class WorkerProcessModel : IWorkerProcess
    {
        public string ApplicationPool { get; private set; }

        public int ProcessId { get; private set; }

        private List<string> appDomains = new List<string>();

        public IEnumerable<string> ApplicationDomains
        {
            get
            {
                return this.appDomains;
            }
        }

        public WorkerProcessModel(int pid, string appPoolName)
        {
            this.ProcessId = pid;
            this.ApplicationPool = appPoolName;
            // Replaces the list from the field initializer with a fresh empty one.
            this.appDomains = new List<string>();
        }

        public WorkerProcessModel(int pid, string appPoolName, List<string> appDomains)
            : this(pid, appPoolName)
        {
            if (appDomains != null)
            {
                // Copies the caller's list, so later changes to it do not affect this process. A
                // null list leaves the empty one in place.
                this.appDomains = new List<string>(appDomains);
            }
        }

        internal void AddAppDomain(string appDomainName)
        {
            // Null or empty names are skipped; duplicates are kept.
            if (this.appDomains != null && !string.IsNullOrEmpty(appDomainName))
            {
                this.appDomains.Add(appDomainName);
            }
        }

        public void Clear()
        {
            this.appDomains.Clear();
        }
    }
}
