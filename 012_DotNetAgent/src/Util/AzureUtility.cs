/*
 * Reads host type, host location and handler directory from the agent's service properties file.
 * It also reports extension status by launching an executable found in the handler directory. That
 * status call builds a quoted command line, escaping embedded quotes and trailing backslashes, and
 * no failure in it reaches the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DotNetAgent.BasicTypes.Extension;

namespace DotNetAgent.Util
{
    public class AzureUtility
    {
        public const string EXTENSION_NAME = "Evsavo.EvsavoCalteRioExtn";

        public static string GetAzureHandlerDirectory()
        {
            return GetServiceProperties("handler.location");
        }

        public static string GetAgentHostType()
        {
            return GetServiceProperties("host.type", "WINDOWS");
        }

        public static string GetAgentLocation()
        {
            return GetServiceProperties("host.location");
        }

        /// <summary>
        /// Returns an empty string, not defaultValue, when the config file is missing; the default
        /// applies only when the file exists but lacks the property.
        /// </summary>
        private static string GetServiceProperties(string property, string defaultValue = "")
        {
            string value = string.Empty;
            var filePath = AgentUtility.GetServiceConfigPath();
            if (File.Exists(filePath))
            {
                value = PropertyFileReader.ReadFromFile(filePath).GetStringProperty(property, defaultValue);
            }
            return value;
        }

        /// <summary>
        /// Escapes text for a double-quoted Windows command-line argument. Backslashes before a
        /// quote are doubled and the quote is escaped, so say "hi" becomes say \"hi\". Trailing
        /// backslashes are doubled, so C:\dir\ becomes C:\dir\\ and cannot escape the closing
        /// quote.
        /// </summary>
        private static string EscapeQuotedArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        public static void UpdateStatus(string operation, string message, StatusEnumeration status = StatusEnumeration.success, int statusCode = 0, string handlerDir = null)
        {
            try
            {
                // An explicit handlerDir overrides the configured directory; an empty result makes
                // the call do nothing.
                string storageDir = handlerDir ?? GetAzureHandlerDirectory();
                if (string.IsNullOrEmpty(storageDir))
                    return;

                if (Directory.Exists(storageDir))
                {
                    // Takes the first .exe in the top directory only, and the order GetFiles
                    // returns is not guaranteed.
                    var files = Directory.GetFiles(storageDir, "*.exe", SearchOption.TopDirectoryOnly);
                    if (files != null && files.Length > 0)
                    {
                        var filePath = files[0];
                        var psi = new ProcessStartInfo();
                        psi.FileName = filePath;
                        // The arguments are, in order: status, the operation, the quoted message
                        // with a version suffix, the extension name, the numeric status, the
                        // status code and the quoted storage directory.
                        psi.Arguments = "status " + operation + " \"" + EscapeQuotedArgument(string.Format("{1} (v{0})", "6.0.2",
                            message)) + "\" " + EXTENSION_NAME + " " + (int)status + " "
                            + statusCode + " \"" + EscapeQuotedArgument(storageDir)
                            + "\"";
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = true;
                        psi.WorkingDirectory = storageDir;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        Process proc = Process.Start(psi);
                        // Waits at most one second; reading ExitCode of a process still running
                        // throws, and the catch below absorbs that.
                        proc.WaitForExit(1000);
                        var exitCode = proc.ExitCode;
                    }
                }
                
            }
            catch (Exception e) { } // No need to break agent for status update, so swallow
        }
    }
}
