/*
 * Turns one stack frame into flat method, type, assembly, file and line values for serialization.
 * The frame can come from a runtime StackFrame or from given strings. Both constructors end in the
 * string-based Initialize, which also flags a frame when its assembly name contains an
 * IgnoredFrames entry. StackTraceModel skips flagged frames when it fills a trace. The two JSON
 * methods differ only in whether the line number is sent as text or as a number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.Util.SystemExtensions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.StackTraces
{
    public class StackFrameModel : IStackFrame
    {
        public string MethodName { get; private set; }

        public string DeclaringType { get; private set; }

        public string AssemblyName { get; private set; }

        public string FileName { get; private set; }

        public int FileLineNumber { get; private set; }

        public bool IsDotNetProfilerFrame { get; private set; }
        
        public string RawMethodName { get; private set; }

        public StackFrameModel(StackFrame frame)
        {
            Initialize(frame);
        }

        public StackFrameModel(string methodName, string declaringType, string assemblyName, string fileName, int fileLineNumber)
        {
            Initialize(methodName, declaringType, assemblyName, fileName, fileLineNumber);
        }

        public Object GetJsonMap()
        {
            List<Object> frame = new List<Object>()
            {DeclaringType, MethodName, FileName, FileLineNumber.ToString()};

            return frame;
        }
        
        public Object GetJsonMapForAllTrace()
        {
            List<Object> frame = new List<Object>()
            {DeclaringType, MethodName, FileName, FileLineNumber};

            return frame;
        }

        //Reading the assembly name may throw a SecurityException under
        //restricted trust; the simple name is then taken from FullName.
        private static string SafeGetAssemblySimpleName(Assembly assembly)
        {
            try
            {
                return assembly.GetName().Name ?? string.Empty;
            }
            catch (SecurityException)
            {
                string fullName = assembly.FullName;
                if (fullName == null) return string.Empty;
                // Keeps the text before the first comma, so "MyLib, Culture=neutral" gives
                // "MyLib". A name with no comma is returned whole.
                int comma = fullName.IndexOf(',');
                return comma >= 0 ? fullName.Substring(0, comma) : fullName;
            }
        }

        private void Initialize(StackFrame frame)
        {
            if (frame != null)
            {
                MethodBase method = frame.GetMethod();
                string assemblyName = SafeGetAssemblySimpleName(method.Module.Assembly);

                // Convert.ToString gives an empty string for a null declaring type. The file name
                // falls back to empty when the frame carries no source information, and the line
                // number is then 0.
                Initialize(method.Name,
                           Convert.ToString(method.DeclaringType),
                           assemblyName,
                           frame.GetFileName() ?? string.Empty,
                           frame.GetFileLineNumber());
            }
        }

        /// <summary>
        /// Initialize the model with function details
        /// </summary>
        /// <param name="methodName"></param>
        /// <param name="declaringType"></param>
        /// <param name="assemblyName"></param>
        /// <param name="fileName"></param>
        /// <param name="fileLineNumber"></param>
        private void Initialize(string methodName, string declaringType, string assemblyName, string fileName, int fileLineNumber)
        {
            // RawMethodName keeps the bare name for filters such as ThreadStackTraceModel's, while
            // MethodName gets "()" appended for display.
            RawMethodName = methodName;
            MethodName = methodName + "()";
            DeclaringType = declaringType;
            AssemblyName = assemblyName;
            FileName = fileName;
            FileLineNumber = fileLineNumber;
            
            // This is a case-sensitive substring test, so an assembly named "DotNetAgent.Util" is
            // flagged because it contains "DotNetAgent".
            IsDotNetProfilerFrame =  IgnoredFrames.Exists(p => AssemblyName.Contains(p));
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}:{2}()", AssemblyName, DeclaringType, MethodName);
        }

        private static List<string> IgnoredFrames = new List<string>{"WelreRel", "DotNetAgent", "Hardcodet", "DotNetCoreAgent"};
    }
}
