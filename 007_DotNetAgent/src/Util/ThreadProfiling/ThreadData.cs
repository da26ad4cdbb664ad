/*
 * Folds one thread's profiler samples into a tree keyed by assembly, class and method name, and
 * keeps a flat list of the same method objects in the order they were first seen. AddMethod and
 * SetMethod both go through Add, which either raises the count of the entry already stored under
 * those three names or creates a new one. Every change and every serialization locks the methods
 * list, so the tree, the list, the top method and the reset in Clear stay consistent with each
 * other. Both JSON forms use CurrentMethod for "currMethod", and leave that key out when it finds
 * no method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.Util.ThreadProfiling
{
    /// <summary>
    /// The methods sampled on one thread, folded into a tree assembly → class → method in which a
    /// method seen again counts one more hit. The busiest method (the first of equal counts) is
    /// the thread's current method unless one is set. It is written as
    /// {"threadID", "stacktrace":[{assembly, class, method, count}…], "currMethod", "cputime"}.
    /// </summary>
    public class ThreadData : IJSONWriter, IProtocolWriter
    {
        /// <summary>
        /// Names are the keys at each level, and a null name is stored under the empty string. A
        /// method with no assembly name therefore shares the "" assembly with every other such
        /// method.
        /// </summary>
        private readonly Dictionary<string, AssemblyModel> assemblies = new Dictionary<string, AssemblyModel>();
        /// <summary>
        /// Holds the same MethodModel objects that sit in the tree, so a count raised through the
        /// tree shows here too. The list also serves as the lock for all of this class's state.
        /// </summary>
        private readonly List<MethodModel> methods = new List<MethodModel>();
        /// <summary>
        /// When set, it is reported as the current method in place of the busiest one.
        /// </summary>
        private MethodModel topMethod;

        public ThreadData(int threadId)
        {
            ThreadId = threadId;
        }

        public int ThreadId { get; private set; }

        public long CPUTime { get; private set; }

        /// <summary>
        /// Replaces the value rather than adding to it.
        /// </summary>
        public void SetCPUTime(long cpuTime)
        {
            CPUTime = cpuTime;
        }

        /// <summary>
        /// Counts one more hit of the method.
        /// </summary>
        public void AddMethod(MethodModel method)
        {
            Add(method, 1);
        }

        /// <summary>
        /// Adds the method's own count (a method already aggregated elsewhere).
        /// </summary>
        public void SetMethod(MethodModel method)
        {
            // A null method yields 0 here, and Add then returns without adding anything. The
            // caller's object is never stored: only its names and its Count are copied into the
            // tree.
            Add(method, method == null ? 0 : method.Count);
        }

        public void SetTopMethod(MethodModel method)
        {
            // Taken under the lock so the assignment cannot interleave with CurrentMethod during a
            // serialization.
            lock (methods) topMethod = method;
        }

        public IList<MethodModel> Methods
        {
            // A snapshot of the list, but its items are the live models, so their counts can still
            // change after it is returned.
            get { lock (methods) return new List<MethodModel>(methods); }
        }

        public void Clear()
        {
            lock (methods)
            {
                assemblies.Clear();
                methods.Clear();
                topMethod = null;
                CPUTime = 0;
            }
        }

        /// <summary>
        /// For example, AddMethod(A.B.M) twice and then SetMethod on A.B.M with Count 5 leaves one
        /// entry whose count is 1 + 1 + 5 = 7. A new name adds a node at each level it lacks and
        /// appends one item to the flat list.
        /// </summary>
        private void Add(MethodModel method, long count)
        {
            if (method == null)
                return;
            lock (methods)
            {
                string assemblyName = method.AssemblyName ?? string.Empty;
                string className = method.ClassName ?? string.Empty;
                string methodName = method.Name ?? string.Empty;
                AssemblyModel assembly;
                if (!assemblies.TryGetValue(assemblyName, out assembly))
                {
                    assembly = new AssemblyModel(assemblyName);
                    assemblies.Add(assemblyName, assembly);
                }
                ClassModel classModel;
                if (!assembly.ClassModels.TryGetValue(className, out classModel))
                {
                    classModel = new ClassModel(assemblyName, className);
                    assembly.AddClassModel(classModel);
                }
                MethodModel known;
                if (classModel.MethodModels.TryGetValue(methodName, out known))
                {
                    known.Count += count;
                }
                else
                {
                    known = new MethodModel(assemblyName, className, methodName, count);
                    classModel.AddMethodModel(known);
                    methods.Add(known);
                }
            }
        }

        /// <summary>
        /// Only called while the lock is held. The strict &gt; keeps the first of equal counts:
        /// with counts 3, 5, 5 the first 5 wins. An empty list returns null.
        /// </summary>
        private MethodModel CurrentMethod()
        {
            if (topMethod != null)
                return topMethod;
            MethodModel busiest = null;
            foreach (MethodModel method in methods)
            {
                if (busiest == null || method.Count > busiest.Count)
                    busiest = method;
            }
            return busiest;
        }

        /// <summary>
        /// The thread's record as the agent sends it.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            jsonList.Add(GetJsonMap());
        }

        /// <summary>
        /// The record the agent service sends on to the server: methods as "assembly.class.method"
        /// with their counts.
        /// </summary>
        public object GetJsonToServer()
        {
            // Same shape as GetJsonMap, but each method is written in its server form.
            lock (methods)
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                map["threadID"] = ThreadId;
                List<object> stack = new List<object>();
                foreach (MethodModel method in methods)
                    stack.Add(method.GetJsonToServer());
                map["stacktrace"] = stack;
                MethodModel current = CurrentMethod();
                if (current != null)
                    map["currMethod"] = current.GetJsonToServer();
                map["cputime"] = CPUTime;
                return map;
            }
        }

        public void Write(TextWriter writer)
        {
            // Serializes the same map that AddJSONObject adds, so both outputs match.
            writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(GetJsonMap()));
        }

        private Dictionary<string, object> GetJsonMap()
        {
            lock (methods)
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                map["threadID"] = ThreadId;
                List<object> stack = new List<object>();
                foreach (MethodModel method in methods)
                    method.AddJSONObject(stack);
                map["stacktrace"] = stack;
                MethodModel current = CurrentMethod();
                if (current != null)
                {
                    // MethodModel only appends its JSON to a list, so a temporary list collects it
                    // and its first item becomes "currMethod".
                    List<object> one = new List<object>();
                    current.AddJSONObject(one);
                    map["currMethod"] = one[0];
                }
                map["cputime"] = CPUTime;
                return map;
            }
        }
    }
}
