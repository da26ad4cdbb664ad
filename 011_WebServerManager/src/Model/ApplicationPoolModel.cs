/*
 * Immutable snapshot of one application pool's settings and state. Every value is supplied through
 * the constructor and exposed read-only through IApplicationPool.
 */
using WebServerManager.Enumerations;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    class ApplicationPoolModel : IApplicationPool
    {
        public bool Is32Bit
        {
            get;
            private set;
        }

        public bool AutoStart
        {
            get;
            private set;
        }

        public string ManagedRuntimeVersion
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public long IdleTimeout
        {
            get;
            private set;
        }

        public bool LoadUserProfile
        {
            get;
            private set;
        }

        public long MaxProcesses
        {
            get;
            private set;
        }

        public bool PingingEnabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds the raw number as passed in; this class gives it no meaning.
        /// </summary>
        public int State
        {
            get;
            private set;
        }

        /// <summary>
        /// Arguments are stored unchanged, with no validation. The parameter order (autoStart
        /// before is32Bit) differs from the property order in the interface, so callers must match
        /// it by position.
        /// </summary>
        public ApplicationPoolModel(string name, bool autoStart, bool is32Bit, string runtimeVersion, long idleTimeOut, bool loadsUserprofile, long maxProcess, bool pingEnabled, int state)
        {
            this.Name = name;
            this.AutoStart = autoStart;
            this.Is32Bit = is32Bit;
            this.ManagedRuntimeVersion = runtimeVersion;
            this.IdleTimeout = idleTimeOut;
            this.LoadUserProfile = loadsUserprofile;
            this.MaxProcesses = maxProcess;
            this.PingingEnabled = pingEnabled;
            this.State = state;
        }

    }
}
