/*
 * Describes one method to instrument: its name, owning class and namespace, parameter and return
 * type text, root-tracker flag, and the component it is reported under. The six-argument
 * constructor sets the root-tracker flag to false.
 */
using DotNetAgent.CecilInstrumentation.Constants;
using System.Collections.Generic;

namespace DotNetAgent.CecilInstrumentation.Models
{
    public class MethodModel
    {
        public MethodModel(string name, string className, string nameSpace, string paramTypes, string returnType, string component) : this(name, className, nameSpace, paramTypes, returnType, component, false)
        {
        }

        public MethodModel(string name, string className, string nameSpace, string paramTypes, string returnType, string component, bool isRootTracker)
        {
            Name = name;
            ClassName = className;
            NameSpace = nameSpace;
            ParamTypes = paramTypes;
            ReturnType = returnType;
            IsRootTracker = isRootTracker;
            // An empty or null component falls back to the class name. Example: component "" in
            // class "Orders" gives "Orders".
            Component = string.IsNullOrEmpty(component) ? ClassName : component;
        }

        public string Name { get; set; }
        public string ParamTypes { get; set; }
        public string ReturnType { get; set; }
        public bool IsRootTracker { get; set; }
        public string ClassName { get; private set; }
        public string NameSpace { get; private set; }
        public string Component { get; set; }
        public Dictionary<string, object> ToJson()
        {
            return null;
        }

        /// <summary>
        /// Unlike the constructor, an empty value is stored as given, with no fallback to the class
        /// name.
        /// </summary>
        public void SetComponent(string component)
        {
            Component = component;
        }
    }
}
