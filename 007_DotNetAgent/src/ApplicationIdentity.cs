using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using System;

namespace DotNetAgent
{
    /// <summary>
    /// Application Identity
    /// </summary>
    public class ApplicationIdentity
    {
        // Name of the applicaiton
        public string ApplicationName { get; set; }
    
        // Physical Path of the application
        public string ApplicationPath { get; set; }
    
        // Application type
        public ApplicationType ApplicationType { get; set; }
    
        // IIS Application path
        public string IISApplicationPath { get; set; }
    
        // IIS Application Pool Name
        public string IISApplicationPool { get; set; }
    
        // Process Rule Name.
        public string ProcessRuleName { get; set; }
    
        // ProcessUID
        public string ProcessUID { get; set; }
    
        /// <summary>
        /// Only the name is checked; the path and the IIS fields may still be empty.
        /// </summary>
        public bool IsValid
        {
            get => !String.IsNullOrEmpty(ApplicationName);
        }

    }
}
