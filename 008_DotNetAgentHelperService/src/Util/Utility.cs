/*
 * Lists the subfolders of a folder, leaving out log and monitor folders, and returns an empty list
 * if the folder does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DotNetAgent.HelperService.Util
{
    /// <summary>
    /// Represents utility class
    /// </summary>
    public sealed class Utility
    {
        public static List<string> GetApplicationFolders(string folderPath)
        {
            // The match is on the end of the full path and ignores case, so a folder named
            // MyAgentLogs is also left out.
            return Directory.Exists(folderPath) ? Directory.GetDirectories(folderPath).Where(d => !d.EndsWith("AgentLogs", StringComparison.OrdinalIgnoreCase) && !d.EndsWith("Monitors", StringComparison.OrdinalIgnoreCase)).ToList() : new List<string>();
        }
    }
}
