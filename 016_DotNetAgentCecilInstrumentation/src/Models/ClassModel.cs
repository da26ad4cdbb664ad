/*
 * Describes one class to instrument and its methods. From XML, each Method child supplies a name,
 * Params and ReturnType, which are required, plus an optional Component and IsRootTracker. From a
 * JSON dictionary, each key is a method name and the value's ToString becomes the component, with
 * empty parameter and return types. ToJson maps each method name to its component, the same shape
 * the dictionary constructor reads, and FullName joins namespace and class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DotNetAgent.CecilInstrumentation.Models
{
    public class ClassModel
    {
        public ClassModel(string name, string nameSpace)
        {
            Name = name;
            NameSpace = nameSpace;
            MethodModels = new List<MethodModel>();
        }

        public ClassModel(string name, string nameSpace, XElement methodElement)
        {
            Name = name;
            NameSpace = nameSpace;
            // Name and NameSpace are read when the list is built at the next statement, after they
            // have been set above.
            var methods = methodElement.Elements(Constants.XmlConstants.METHOD).Select(xe => new MethodModel(
                                                                    xe.Attribute(Constants.XmlConstants.NAME).Value,
                                                                    Name,
                                                                    NameSpace,
                                                                    xe.Attribute(Constants.XmlConstants.PARAMS).Value,
                                                                    xe.Attribute(Constants.XmlConstants.RETURNTYPE).Value,
                                                                    GetComponentValue(xe),
                                                                    GetRootTrackerValue(xe)));
            MethodModels = new List<MethodModel>(methods);
        }
        public ClassModel(string name, string nameSpace, Dictionary<string, object> methodElement)
        {
            Name = name;
            NameSpace = nameSpace;
            // A null dictionary value throws NullReferenceException at ToString.
            var methods = methodElement.Select(me => new MethodModel(me.Key,
                                                                     Name,
                                                                     NameSpace,
                                                                     "",
                                                                     "",
                                                                     methodElement[me.Key].ToString(), false));
            MethodModels = new List<MethodModel>(methods);
        }

        private string GetComponentValue(XElement xMethod)
        {
            XAttribute xComponent = xMethod.Attribute(Constants.XmlConstants.COMPONENT);
            if (xComponent != null)
            {
                return xComponent.Value;
            }
            return string.Empty;
        }

        private bool GetRootTrackerValue(XElement xMethod)
        {
            XAttribute xComponent = xMethod.Attribute(Constants.XmlConstants.ISROOTTRACKER);
            // An absent attribute gives false. Text that is not a valid XML boolean makes the cast
            // throw FormatException.
            return (xComponent != null) && (bool)xComponent;
        }

        public string Name { get; set; }
        public string NameSpace { get; set; }
        
        public List<MethodModel> MethodModels { get; private set; }
        public void AddMethodModel(MethodModel methodModel)
        {
            MethodModels.Add(methodModel);
        }

        /// <summary>
        /// Methods with the same name overwrite one another, so the last component wins.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            var methodList = new Dictionary<string, object>();
            foreach (var mm in MethodModels)
            {
                methodList[mm.Name] = mm.Component;
            }
            return methodList;
        }
        /// <summary>
        /// Example: NameSpace "A.B" and Name "C" give "A.B.C"; an empty or null namespace gives
        /// just "C".
        /// </summary>
        public string FullName
        {
            get
            {
                string nameSpace = !string.IsNullOrEmpty(NameSpace) ? NameSpace + "." : string.Empty;
                return string.Format("{0}{1}", nameSpace, Name);
            }
        }
    }
}
