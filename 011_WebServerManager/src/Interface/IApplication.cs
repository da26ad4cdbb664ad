namespace WebServerManager.Interface
{
    /// <summary>
    /// An application of a site with its pool and protocols.
    /// </summary>
    interface IApplication : IChange, IApplicationDefaults
    {
        string FullPath { get; }

        bool IsSiteRoot { get; }

        string Name { get; }

        void Clear();
    }

    /// <summary>
    /// Settings an application can take from defaults: its pool and the comma-separated protocols
    /// it allows.
    /// </summary>
    public interface IApplicationDefaults
    {
        string ApplicationPool { get; }
        /// <summary>
        /// Get or Set a comma-separated list of protocols (for example: "http,net.pipe,net.msmq,net.tcp,net.udp")  
        /// to be supported on both default hostname and binding information. 
        /// The value can be redefined for a particular site using the Bindings element.
        /// </summary>
        string EnabledProtocols { get; }
    }
}
