/*
 * Type keys placed in Type attributes on test cases, behaviours and outputs.
 * XmlParser.CreateTestOutput writes an output's key into the result XML's Type attribute, so
 * renaming a constant changes generated reports.
 */
using System;

namespace HealthMonitor.Constants
{
    public class TestCaseConstants
    {
        public const string MSI = "Msi";
        /// <summary>
        /// One key can tag several classes: GacInstallationTestCase and GacInstallationTestOutput
        /// both use GACASSEMBLY.
        /// </summary>
        public const string GACASSEMBLY = "GacAssembly";
        public const string ENVIRONMENT = "Environment";
        public const string SERVICE = "Service";
        public const string EVENTS = "Events";
        public const string PRESENCE = "Presence";
        public const string STRINGMATCH = "StringMatch";
        public const string TARGETS = "Targets";
        public const string ACCESS = "Access";
        public const string SPLFOLDER = "SplFolder";
        public const string FOLDER = "Folder";
        public const string FILE = "File";
        public const string EVENTVIEWER = "EventViewer";
        public const string PROXY = "Proxy";
        public const string PING = "Ping";
        public const string ENCRYPTION = "Encryption";
        public const string DES = "DES";
    }

}
