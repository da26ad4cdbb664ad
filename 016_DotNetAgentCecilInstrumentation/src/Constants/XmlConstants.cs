/*
 * Element and attribute names read from the custom instrumentation XML. Assembly elements under
 * Assemblies carry Name, Path, FullName, Architecture, Runtime and StrongNameKey. Class elements
 * carry Name and NameSpace. Method elements carry Name, Params and ReturnType, plus an optional
 * Component and IsRootTracker.
 */
namespace DotNetAgent.CecilInstrumentation.Constants
{
    public sealed class XmlConstants
    {
        public const string ASSEMBLYREADER = "AssemblyReader";
        public const string PLATFORM = "Platform";
        public const string ASSEMBLIES = "Assemblies"; 
        public const string ASSEMBLY = "Assembly";
        public const string CLASS = "Class";
        public const string METHOD = "Method";
        public const string TYPE = "Type";
        public const string NAME = "Name";
        public const string NAMESPACE = "NameSpace";
        public const string PATH = "Path";
        public const string PARAMS = "Params";
        public const string RETURNTYPE = "ReturnType";
        /// <summary>
        /// Read as an XML boolean; when the attribute is absent the value is false.
        /// </summary>
        public const string ISROOTTRACKER = "IsRootTracker";
        public const string FULLNAME = "FullName";
        public const string ARCHITECTURE = "Architecture";
        public const string RUNTIME = "Runtime";
        /// <summary>
        /// Holds the path of the .snk file used to re-sign the rewritten assembly.
        /// </summary>
        public const string STRONG_NAME_KEY = "StrongNameKey";
        public const string COMPONENT = "Component";
        public const string CUSTOMINSTRUMENTATION = "CustomInstrumentation";
    }
}
