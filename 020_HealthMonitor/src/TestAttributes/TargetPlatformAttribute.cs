using System;
using System.Linq;

namespace HealthMonitor.TestAttributes
{
    /// <summary>
    /// AllowMultiple lets one member list several platforms. Inherited = false keeps derived
    /// classes from picking up a base class's platforms.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    sealed class TargetPlatformAttribute : Attribute
    {
        // See the attribute guidelines at 
        //  http://go.microsoft.com/fwlink/?LinkId=85236
        readonly string platform;

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// 
        /// <param name="platform">The target management platform.</param>
        public TargetPlatformAttribute(string platform)
        {
            // Stored as given; null and empty strings are not rejected.
            this.platform = platform;
        }
        
        /// <summary>
        /// The managed platform.
        /// </summary>
        public string Platform
        {
            get
            {
                return this.platform;
            }
        }
    }

}
