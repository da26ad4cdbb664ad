/*
 * Holds a call count for one assembly, class and method. It serializes either as a four-field
 * Hashtable appended to a list or as a single dotted method key with its count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace DotNetAgent.Util.ThreadProfiling
{
    public class MethodModel
    {
        public MethodModel(String assemblyName, String className, String methodName, long count)
            : this(assemblyName, className, methodName)
        {
            Count = count;
        }

        public MethodModel(String assemblyName, String className, String methodName)
        {
            AssemblyName = assemblyName;
            ClassName = className;
            Name = methodName;
            // Count starts at 1, so a model built without a count stands for one observation; the
            // four-argument constructor overwrites it afterwards.
            Count = 1;
        }

        public String AssemblyName { get; set; }
        public String ClassName { get; set; }
        public String Name { get; set; }

        /// <summary>
        /// Method details as class name and method name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder methodStr = new StringBuilder();
            methodStr.Append(ClassName).Append('.').Append(Name);
            return methodStr.ToString();
        }

        public long Count { get; set; }

        public void AddJSONObject(IList<Object> jsonList)
        {
            // Each call appends a new entry and does not check the list for an existing entry for
            // the same method.
            Hashtable metricData = new Hashtable();

            metricData["assembly"] = AssemblyName;
            metricData["class"] = ClassName;
            metricData["method"] = Name;
            metricData["count"] = Count;

            jsonList.Add(metricData);
        }

        public Hashtable GetJsonToServer()
        {
            var uniqueMetrics = new Hashtable();
            // Joins the three names with dots: assembly "App", class "Foo" and method "Bar" give
            // "App.Foo.Bar".
            uniqueMetrics["method"] = string.Format("{0}.{1}.{2}", AssemblyName, ClassName, Name);
            uniqueMetrics["count"] = Count;
            return uniqueMetrics;
        }
    }
}
