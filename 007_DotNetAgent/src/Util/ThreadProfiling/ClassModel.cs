/*
 * Collects the MethodModel entries of one class, keyed by method name, so two methods that share a
 * name cannot both be added.
 */
using System;
using System.Collections.Generic;

namespace DotNetAgent.Util.ThreadProfiling
{
    public class ClassModel
    {
        public Dictionary<string, MethodModel> MethodModels { get; private set; }
        public String Name { get; private set; }

        public ClassModel(String assemblyName, String className)
        {
            MethodModels = new Dictionary<String, MethodModel>();
            Name = className;
        }

        public void AddMethodModel(MethodModel methodModel)
        {
            // Adding a second method with an existing name throws ArgumentException; removing an
            // absent name does nothing.
            MethodModels.Add(methodModel.Name, methodModel);
        }

        public void RemoveMethodModel(MethodModel methodModel)
        {
            MethodModels.Remove(methodModel.Name);
        }
    }
}
