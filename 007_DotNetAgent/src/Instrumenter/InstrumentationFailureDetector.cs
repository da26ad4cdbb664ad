using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Runtime.CompilerServices;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor;
using WelreRel.DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.Instrumenter
{
	/// <summary>
	/// Detects crashes caused by injected IL (invalid program or verification errors) and asks the
	/// profiler to uninstrument the offending method once per exception.
	/// </summary>
	internal class InstrumentationFailureDetector
	{
		/// <summary>
		/// The pre-computed info that already exists in a json file, we read to create the below dictionary
		/// key = assembly
		/// value = another dictionary with the following
		///     key = fully qualified class name
		///     value = set of method names
		/// </summary>
		private static Dictionary<string, Dictionary<string, HashSet<string>>> _instrumentedLookup; // assembly → type → methods
		private static readonly object _lockObj = new object();
		/// <summary>
		/// Once set, Observe becomes a no-op for the lifetime of the process.
		/// </summary>
		private static bool _initializationFailed = false;

		/// <summary>
		/// Conditional weak table to track processed exceptions without keeping them from being garbage collected
		/// </summary>
		private static readonly ConditionalWeakTable<Exception, object> _processedExceptions = new ConditionalWeakTable<Exception, object>();
		private static readonly object _marker = new object();

		/// <summary>
		/// Static constructor loads the lookup eagerly; EnsureInitialized is still double-checked
		/// under the lock.
		/// </summary>
		static InstrumentationFailureDetector()
		{
			EnsureInitialized(); 
		}

		private static void EnsureInitialized()
		{
			if (_instrumentedLookup != null) return;

			lock (_lockObj)
			{
				if (_instrumentedLookup != null) return;

				try
				{
					_instrumentedLookup = LoadInstrumentedMethods();
				}
				catch (Exception ex)
				{
					// On failure an empty map is installed so the null check stops retrying, and
					// detection is disabled via the flag.
					_instrumentedLookup = new Dictionary<string, Dictionary<string, HashSet<string>>>();
					_initializationFailed = true;
					AgentLogger.Instance.Log.ErrorFormat("Failed to load instrumented methods {0}", ex);
				}
			}
		}

		private static Dictionary<string, Dictionary<string, HashSet<string>>> LoadInstrumentedMethods()
		{

            var assembly = Assembly.GetExecutingAssembly();

			using (Stream stream = assembly.GetManifestResourceStream("DotNetAgent.framework_methods.json"))
			{
				if (stream == null)
				{
					AgentLogger.Instance.Log.Error("Resource not found: DotNetAgent.framework_methods.json");
					return new Dictionary<string, Dictionary<string, HashSet<string>>>();
				}

				using (StreamReader reader = new StreamReader(stream))
				{
					string jsonContent = reader.ReadToEnd();
					return ParseInstrumentedJson(jsonContent);
				}
			}
		}

		/// <summary>
		/// Expects {assembly:{type:{method:...}}}. Method values are ignored here; entries that are
		/// not dictionaries are skipped, and a type whose value is not a dictionary is dropped.
		/// </summary>
		private static Dictionary<string, Dictionary<string, HashSet<string>>> ParseInstrumentedJson(string json)
		{
			Dictionary<string, Dictionary<string, HashSet<string>>> result = new Dictionary<string, Dictionary<string, HashSet<string>>>();
			if (string.IsNullOrEmpty(json)) return result;

            IJSONFormatter strictFormatter = JSONFormatter.Instance;                

			object topLevelParsed = strictFormatter.ToObject(json);
			IDictionary topLevelDict = topLevelParsed as IDictionary;
			if (topLevelDict == null) return result;

			foreach (DictionaryEntry asmEntry in topLevelDict)
			{
				string assemblyName = asmEntry.Key as string;
				if (assemblyName == null) continue;

				Dictionary<string, HashSet<string>> typeMap = new Dictionary<string, HashSet<string>>();

				IDictionary typeDict = asmEntry.Value as IDictionary;
				if (typeDict == null) continue;

				foreach (DictionaryEntry typeEntry in typeDict)
				{
					string typeName = typeEntry.Key as string;
					if (typeName == null) continue;

					HashSet<string> methods = new HashSet<string>();

					IDictionary methodDict = typeEntry.Value as IDictionary;
					if (methodDict == null) continue;

					foreach (DictionaryEntry methodEntry in methodDict)
					{
						string methodName = methodEntry.Key as string;
						if (methodName != null)
						{
							methods.Add(methodName);
						}
					}

					typeMap[typeName] = methods;
				}

				result[assemblyName] = typeMap;
			}

			return result;
		}

		/// <summary>
		/// Unwraps reflection-related exception wrappers to find the FATAL exception
		/// </summary>
		private static Exception Unwrap(Exception ex)
		{
			while (true)
			{
				// Peels reflection and single-item aggregate wrappers repeatedly; an
				// AggregateException with several inner exceptions is returned unchanged.
				if (ex is TargetInvocationException tie && tie.InnerException != null)
				{
					ex = tie.InnerException;
					continue;
				}

				if (ex is AggregateException ae && ae.InnerExceptions.Count == 1)
				{
					ex = ae.InnerExceptions[0];
					continue;
				}

				return ex;
			}
		}

		private static bool IsFatalInstrumentationException(Exception ex)
		{
			return ex is InvalidProgramException || ex is VerificationException || ex is ExecutionEngineException;
		}

        /// <summary>
        /// Extracts parameter count from method signature in stack trace
        /// Format: at Namespace.Type.MethodName(Type1 param1, Type2 param2, ...)
        /// </summary>
        private static int CountParametersFromSignature(string signature)
        {
            try
            {
                // Find the opening parenthesis
                int parenStart = signature.IndexOf('(');
                int parenEnd = signature.LastIndexOf(')');
                
                if (parenStart < 0 || parenEnd < 0 || parenEnd <= parenStart)
                {
                    return -1; // Cannot determine
                }

                // Extract parameter list
                string paramList = signature.Substring(parenStart + 1, parenEnd - parenStart - 1).Trim();
                
                if (string.IsNullOrWhiteSpace(paramList))
                {
                    return 0; // No parameters
                }

                // Count commas at depth 0 (not inside generic type brackets < >)
                int count = 1; // Start with 1 for the first parameter
                int depth = 0; // Track generic depth
                
                foreach (char c in paramList)
                {
                    if (c == '<') depth++;
                    else if (c == '>') depth--;
                    else if (c == ',' && depth == 0) count++;
                }
                
                return count;
            }
            catch (Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Debug("Error counting parameters from signature: " + ex.Message);
                return -1; // Cannot determine
            }
        }

        private static List<InstrumentedMethodInfo> FindInstrumentedFrames(Exception ex)
		{
			List<InstrumentedMethodInfo> found = new List<InstrumentedMethodInfo>();

			string stackTrace = ex.StackTrace;
			if (string.IsNullOrEmpty(stackTrace)) return found;

			// Each line is "at Type.Method(args)"; "in file:line" suffixes come after the ')' and
			// are excluded because parenIndex is taken first.
			string[] lines = stackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

			foreach (string rawLine in lines)
			{
				string line = rawLine.Trim();

				if (string.IsNullOrEmpty(line) || !line.StartsWith("at ", StringComparison.Ordinal))
					continue;

				string signature = line.Substring(3).Trim();
				
				int parenIndex = signature.IndexOf('(');
				string methodPart = signature;
				int paramCount = -1; // Unknown by default
				
				// Extract parameter count from signature if present
				if (parenIndex > 0)
				{
					// Count parameters from the signature
					paramCount = CountParametersFromSignature(signature);
					methodPart = signature.Substring(0, parenIndex);
				}

				int lastDot = methodPart.LastIndexOf('.');
				// Frames without a dot, or starting with one, cannot be split into type and method
				// and are skipped.
				if (lastDot <= 0) continue;

				string fullType = methodPart.Substring(0, lastDot);
				string method = methodPart.Substring(lastDot + 1);

				string assembly;
				if (TryMatchInstrumented(fullType, method, out assembly))
				{
					// Validate parameter count if we have it
					if (!IsParamCountInstrumented(assembly, fullType, method, paramCount))
					{
						WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Debug($"Ignoring overload: {fullType}.{method} with {paramCount} parameters (not instrumented)");
						continue; // Skip this frame, don't stop searching
					}
					
					found.Add(new InstrumentedMethodInfo(assembly, fullType, method, paramCount));
					// Only the innermost matching instrumented frame is reported; outer callers
					// are left instrumented.
					break;
				}
			}

			return found;
		}

		/// <summary>
		/// Validate that the parameter count of a method matches what was instrumented.
		/// </summary>
		private static bool IsParamCountInstrumented(string assembly, string type, string method, int paramCount)
		{
			// If param count is unknown, assume it's instrumented (backward compatibility)
			if (paramCount < 0)
				return true;
			
			try
			{
				IJSONFormatter formatter = JSONAdaptor.JSONFormatter.Instance;

				var assembly_exec = Assembly.GetExecutingAssembly();
				using (Stream stream = assembly_exec.GetManifestResourceStream("DotNetAgent.framework_methods.json"))
				{
					if (stream == null) return true; // If we can't check, assume it's OK

					using (StreamReader reader = new StreamReader(stream))
					{
						string json = reader.ReadToEnd();
						object parsed = formatter.ToObject(json);

						IDictionary topDict = parsed as IDictionary;
						if (topDict == null || !topDict.Contains(assembly)) return true;

						IDictionary typeDict = topDict[assembly] as IDictionary;
						if (typeDict == null || !typeDict.Contains(type)) return true;

						IDictionary methodDict = typeDict[type] as IDictionary;
						if (methodDict == null || !methodDict.Contains(method)) return true;

						object methodObj = methodDict[method];
						
						// If it's just the method name (string), it wasn't instrumented with param info
						// In this case, any call is considered instrumented (backward compatibility)
						if (methodObj is string)
						{
							return true;
						}
						
						// If it's an object with ParamCounts, check if the param count matches
						IDictionary methodInfo = methodObj as IDictionary;
						if (methodInfo == null || !methodInfo.Contains("ParamCounts")) 
							return true;

						IDictionary paramCountObj = methodInfo["ParamCounts"] as IDictionary;
						if (paramCountObj == null)
							return true;

						// ParamCounts keys are strings, e.g. "2", so the count is converted to
						// text before the lookup.
						return paramCountObj.Contains(paramCount.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Debug("Error checking parameter count: " + ex.Message);
				return true; // On error, assume it's OK to not break instrumentation
			}
		}

		private static bool TryMatchInstrumented(string fullType, string method, out string assembly)
		{
			// Linear scan over assemblies; the first assembly containing the type and method wins.
			foreach (var asmEntry in _instrumentedLookup)
			{
				HashSet<string> methods;
				if (asmEntry.Value.TryGetValue(fullType, out methods) && methods.Contains(method))
				{
					assembly = asmEntry.Key;
					return true;
				}
			}
			assembly = null;
			return false;
		}
		private static string BuildUninstrumentJson(List<InstrumentedMethodInfo> methods)
		{
			// Build JSON structure: { "AssemblyName": { "TypeName": { "MethodName": methodObject, ... }, ... }, ... }
			Dictionary<string, object> root = new Dictionary<string, object>();

			foreach (InstrumentedMethodInfo info in methods)
			{
				if (!root.ContainsKey(info.Assembly))
				{
					root[info.Assembly] = new Dictionary<string, object>();
				}

				Dictionary<string, object> typeMap = root[info.Assembly] as Dictionary<string, object>;
				if (!typeMap.ContainsKey(info.Type))
				{
					typeMap[info.Type] = new Dictionary<string, object>();
				}

				Dictionary<string, object> methodMap = typeMap[info.Type] as Dictionary<string, object>;
				
				// Key here is "ParamCount" with a single value, unlike "ParamCounts" in the
				// embedded resource.
				if (info.ParamCount >= 0)
				{
					// Output object with ParamCount
					methodMap[info.Method] = new Dictionary<string, int> { { "ParamCount", info.ParamCount } };
				}
				else
				{
					// Output the short type name (string)
                    methodMap[info.Method] = info.Type.Split('.').Last();
				}
			}
            IJSONFormatter formatter = JSONAdaptor.JSONFormatter.Instance;
            return formatter.ToJSON(root);
		}

		private static void SendUninstrumentation(List<InstrumentedMethodInfo> methods)
		{
			string jsonPayload = BuildUninstrumentJson(methods);
			
			WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Info($"Sending methods for uninstrumentation: {jsonPayload}");			
			ProfilerCallback.CallUninstrumentCore(jsonPayload);
		}

		public static void Observe(Exception ex)
		{
			try
			{
				// Skipped when the lookup is empty, because no frame could ever match.
				if (_initializationFailed || _instrumentedLookup == null || _instrumentedLookup.Count == 0) return;

				Exception fatalException = Unwrap(ex);


				if (!IsFatalInstrumentationException(fatalException)) return;

				List<InstrumentedMethodInfo> detectedMethods;
				lock (_lockObj)
				{
					// Check if this exception was already processed (WeakTable auto-removes garbage collected exceptions)
					object temp;
					// The same exception object can be observed more than once while it
					// propagates; the weak table ensures uninstrumentation is requested only once
					// per instance without keeping the exception alive.
					if (_processedExceptions.TryGetValue(fatalException, out temp))
					{
						AgentLogger.Instance.Log.Debug("Exception already processed, skipping: " + fatalException.GetType().Name);
						return;
					}
					
					// Mark this exception as being processed
					_processedExceptions.Add(fatalException, _marker);
				}

				AgentLogger.Instance.Log.Error("Fatal instrumentation exception detected: " + fatalException.GetType().Name);

				detectedMethods = FindInstrumentedFrames(fatalException);

				if (detectedMethods.Count == 0) return;

				SendUninstrumentation(detectedMethods);
			}
			catch (Exception e)
			{
				WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Fatal method observation failure {0}", e);
			}
		}
	}
}
