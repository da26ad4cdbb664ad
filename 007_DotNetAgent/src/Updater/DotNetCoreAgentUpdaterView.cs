/*
 * Reads update settings from a string dictionary, builds an AutoUpdateConfig and an update
 * controller for this view, and subscribes the controller's download and update events to the
 * controller_* handlers. A separate static path, SetNewAgent, applies a downloaded agent. On
 * non-Unix platforms it first extracts the zip into the agent home and then runs a PowerShell
 * install script; on Unix it runs the script only. The outcome is returned as an ExitCode value
 * cast to int, and exceptions become a failure code. The license key passed to the script is
 * masked before the command line is logged.
 */
using System;
using System.Collections.Generic;
using System.Text;

using AutoUpdate;
using DotNetAgent.Updater;
using AutoUpdate.Enumerations;
using WelreRel.DotNetAgent.Logging;

using DotNetAgent.Util;
using System.Diagnostics;

namespace DotNetAgent.Updater
{
    /// <summary>
    /// Updater view for the .NET Core agent
    /// </summary>
    /// <remarks>
    /// Implements <c>IAgentUpdaterView</c> interface so that it can be used with the metaphor of 
    /// Model-View-Controller for invoking the update process. (The Model is <c>IAutoUpdateView</c>)
    /// </remarks>
    public class DotNetCoreAgentUpdaterView : AgentUpdaterView
    {
        public DotNetCoreAgentUpdaterView(Dictionary<string, string> args)
            : base(args)
        {
            // The dictionary overload parses the settings and then hands them to the typed
            // overload, which creates Config and the controller.
            Initialize(args);
        }

        protected override void Initialize(Dictionary<String, String> args)
        {
            string uri = "";
            string version = "";
            string fileName = "";
            string proxyconfig = "";
            bool isDebug = false;


            if (args != null && args.Count > 0)
            {
                foreach (String key in args.Keys)
                {
                    // Keys are lowercased, so "URI" and "Uri" both match "uri". If two keys differ
                    // only by case, the one enumerated later wins, because both write the same
                    // local.
                    String argKey = key.ToLower();
                    String argVal = args[key];

                    switch (argKey)
                    {
                        case "uri":
                            uri = argVal;
                            break;
                        case "version":
                            version = argVal;
                            break;
                        case "filename":
                            fileName = argVal;
                            break;
                        // Convert.ToBoolean accepts only "true" or "false", ignoring case and
                        // surrounding whitespace, and returns false for null. Any other text, such
                        // as "1" or "yes", throws, and the catch falls back to false.
                        case "debug.enabled":
                            try
                            {
                                isDebug = Convert.ToBoolean(argVal);
                            }
                            catch (Exception)
                            {
                                isDebug = false;
                            }
                            break;
                        case "proxy.config":
                            proxyconfig = argVal;
                            break;
                        // Unknown keys are ignored. Missing keys leave their locals as empty
                        // strings, or false for debug.
                        default:
                            break;
                    }
                }
            }

            Initialize(uri, version, fileName, isDebug, proxyconfig);
        }

        private void Initialize(String uri, String appVersion, String fileName, bool isDebug = false, string proxyconfig = "")
        {
            // Config is assigned before the controller is created from this view and before any
            // handler is attached. The remaining constructor arguments are empty strings, with
            // InstallTypeEnum.Client as the install type.
            this.Config = new AutoUpdateConfig(uri, appVersion, fileName, "", "", InstallTypeEnum.Client, "")
            {
                IsDebugEnvironment = isDebug,
                ProxyConfig = proxyconfig
            };
            controller = UpdateApplicationController.CreateController(this);
            controller.DownloadSuccess += new EventHandler<UpdateApplicationEventArgs>(controller_DownloadSuccess);
            controller.DownloadProgress += new EventHandler<UpdateApplicationEventArgs>(controller_DownloadProgress);
            controller.DownloadFailed += new EventHandler<UpdateApplicationErrorEventArgs>(controller_DownloadFailed);
            controller.UpdateSuccess += new EventHandler<UpdateApplicationEventArgs>(controller_UpdateSuccess);
            controller.UpdateFailed += new EventHandler<UpdateApplicationErrorEventArgs>(controller_UpdateFailed);
        }

        public static int SetNewAgent(string newAgentVersion, string agentZipPath)
        {
            int returnCode = 0;
            string homePath = AgentUtility.GetHomePath();
            string zipDirectory = UpdateUtility.GetAgentDownloadPath();
            try
            {
                bool isInstalled = false;
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    // If extraction returns false, InstallNewAgent is never called and the result
                    // is FailedToUpdate. An update counts as successful only when both steps
                    // succeed.
                    bool isExtracted = AutoUpdateBaseView.ExtractZip(agentZipPath, homePath);
                    if (isExtracted)
                        isInstalled = InstallNewAgent();
                    if (isExtracted && isInstalled)
                        returnCode = (int)ExitCode.Successfully_updated;
                    else
                        returnCode = (int)ExitCode.FailedToUpdate;
                }
                else
                {
                    // On Unix nothing is extracted here, so the install script alone decides the
                    // result.
                    isInstalled = InstallNewAgent();
                    if (isInstalled)
                        returnCode = (int)ExitCode.Successfully_updated;
                    else
                        returnCode = (int)ExitCode.FailedToUpdate;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by ExtractZip end up here. InstallNewAgent catches its own
                // exceptions and returns false instead.
                returnCode = (int)ExitCode.FailedToUpdate;
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return returnCode;
        }

        private static bool InstallNewAgent()
        {
            bool isInstalled = false;
            string licenseKey = AgentUtility.GetLicenseKey();
            string installFile = UpdateUtility.GetDotNetCoreAgentInstallAgentScriptFile();
            try
            {
                StringBuilder builder = new StringBuilder();
                // The command line is the quoted script path followed by named parameters. For
                // example, a key abc becomes -LicenseKey "abc".
                builder.Append("\"" + installFile + "\"");
                builder.Append(" -Destination " + QuoteArgument(UpdateUtility.GetAgentHomeParentPath()));
                builder.Append(" -InstallType local");
                builder.Append(" -LicenseKey " + QuoteArgument(licenseKey));
                builder.Append(" -ForceUpdate");
                string loggedScript = builder.ToString();
                // Every occurrence of the key in the logged copy is masked, while the unmasked
                // builder text is what actually runs. The empty check matters because Replace
                // throws on an empty search string.
                if (!string.IsNullOrEmpty(licenseKey))
                    loggedScript = loggedScript.Replace(licenseKey, "********");
                AgentLogger.Instance.Log.DebugFormat("Update Script: {0}", loggedScript);
                string error, output;
                // isInstalled becomes true only when the script ran, exited with 0 and wrote nothing
                // to its error stream. Those errors are also logged.
                int status = UpdateUtility.RunPowershellScript(builder.ToString(), true, out error, out output);
                AgentLogger.Instance.Log.Debug("-----------.NET Core install output--------");
                if (!string.IsNullOrEmpty(output))
                    AgentLogger.Instance.Log.DebugFormat("Output: {0}", output);
                if (!string.IsNullOrEmpty(error))
                    AgentLogger.Instance.Log.CriticalErrorFormat("Error: {0}", error);
                AgentLogger.Instance.Log.Debug("-------------------------------------------");
                isInstalled = status == 0 && string.IsNullOrEmpty(error);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex {0}", ex.ToString());
            }
            return isInstalled;
        }

        /// <summary>
        /// Double quotes inside the value are removed rather than escaped, and the result is
        /// wrapped in quotes. This keeps the value from closing the quoted argument early. For
        /// example, a"b becomes "ab", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
    }
}
