/*
 * Writes and deletes an XML-serialized agent settings file that sits beside a given executable,
 * and builds paths to app-filter files under the machine-wide common application data folder.
 * CreateOrModifyConfig replaces any existing file wholesale rather than merging into it. Errors in
 * either file method are swallowed, so callers get no signal of failure. All three app-filter path
 * getters are built on GetDotNetCoreAgentPath.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.SettingsUI.ViewModel;
using DotNetAgent.Util.Models;

namespace DotNetAgent.SettingsUI.Utilities
{   
    class ConfigUtility
    {
        private const string EVSAVO_CONFIG = "evsavo.config";
        public const string DOTNETCOREAGENT = "DotNetCoreAgent";
        public const string APPFILTER_CONFIG = "appfilter.config";        
        public const string WINDOWSSERVICE_APPFILTER = "windowsservice_appfilter.config";
        public const string NETCORE_APPFILTER = "netcore_appfilter.config";
        
        public static void CreateOrModifyConfig(AgentAppConfigModel agentAppConfigModel, string executablePath)
        {
            // A null model or an empty path is a silent no-op, and no file is touched.
            if (string.IsNullOrEmpty(executablePath) || agentAppConfigModel == null) return;

            try
            {                
                var directory = Path.GetDirectoryName(executablePath);
                var dstFile = Path.Combine(directory, EVSAVO_CONFIG);
                if (File.Exists(dstFile))
                {
                    File.Delete(dstFile);
                }

                var xmlSerializer = new XmlSerializer(typeof(AgentAppConfigModel));
                var fs = File.Create(dstFile);
                // The whole model is written as one XML document; any path, IO or serialization
                // exception lands in the catch below and is discarded.
                xmlSerializer.Serialize(fs, agentAppConfigModel);
                fs.Close();                
            }
            catch 
            { 
                return; 
            }            
        }

        public static void DeleteConfig(string executablePath)
        {
            if (string.IsNullOrEmpty(executablePath)) return;

            try
            {
                var directory = Path.GetDirectoryName(executablePath);
                var dstFile = Path.Combine(directory, EVSAVO_CONFIG);
                if (File.Exists(dstFile))
                {
                    File.Delete(dstFile);
                }
            }
            catch { }
        }

        public static string GetDotNetCoreAgentPath()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            
            // If the folder lookup returns an empty string, it is returned unchanged. The
            // filter-path getters then combine with it to give a bare relative name such as
            // "appfilter.config". With a common data folder of C:\ProgramData the result is
            // C:\ProgramData\DotNetCoreAgent.
            if (!String.IsNullOrEmpty(path))
            {
                path = Path.Combine(path, DOTNETCOREAGENT);
            }

            return path;
        }

        public static string GetDotNetCoreAgentIISAppFilterPath()
        {
            var dotNetAgentCorePath = GetDotNetCoreAgentPath();          
            return Path.Combine(dotNetAgentCorePath, APPFILTER_CONFIG);
        }

        public static string GetDotNetCoreAgentWinAppFilterPath()
        {
            var dotNetAgentCorePath = GetDotNetCoreAgentPath();           
            return Path.Combine(dotNetAgentCorePath, WINDOWSSERVICE_APPFILTER);
        }

        public static string GetDotNetCoreNetCoreAppFilterPath()
        {
            var dotNetAgentCorePath = GetDotNetCoreAgentPath();           
            return Path.Combine(dotNetAgentCorePath, NETCORE_APPFILTER);
        }
    }
}
