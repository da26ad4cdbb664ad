/*
 * Reports whether the operating system is 64-bit, as Environment says.
 */
using System;

namespace DotNetAgent.Util
{
    public static class ProcessUtility
    {
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
