/*
 * Contract that takes method data as a JSON string and runs profiling against a configuration
 * manager.
 */
using System;

using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.ThreadProfiling
{
   public interface IThreadProfilingManager
    {
        void StoreMethods(String jsonData);
        void Execute(IConfigurationManager configManager);
    }
}
