/*
 * Times a block of code and reports it through System.Diagnostics.Trace as two JSON records. The
 * start record names the instance type, class and method, and the stop record carries the join
 * point signature and the elapsed milliseconds. StartTracker builds the signature and start time
 * that StopTracker later reads, so a start must come before a stop. The typed constructors start
 * at once, while the parameterless one needs an explicit StartTracker call. Missing class or
 * method names are filled in from the first stack frame outside the agent's assemblies, and
 * Dispose issues a normal stop if none was issued, so a using block records exactly one stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DotNetAgent.Api
{
    public class CustomTracker : IDisposable
    {
        /// <summary>
        /// Set by both StopTracker overloads so that Dispose does not emit a second stop record.
        /// </summary>
        private bool isStopped = false;
        private bool isStarted = false;
        private DateTime startTime;
        private DateTime endTime;

        private string joinPointSignature = string.Empty;

        public CustomTracker(Type thisType)
        {
            StartTracker(thisType == null ? string.Empty : thisType.ToString(), string.Empty, string.Empty);
        }

        public CustomTracker(Type thisType, string methodName)
        {
            // The type's name is also passed as the class name, so with a non-null type only a
            // missing method name can trigger a stack walk.
            StartTracker(thisType == null ? string.Empty : thisType.ToString(), thisType == null ? string.Empty : thisType.ToString(), methodName);
        }

        public CustomTracker(Type thisType, string className, string methodName)
        {
            StartTracker(thisType == null ? string.Empty : thisType.ToString(), className, methodName);
        }

        public CustomTracker()
        {

        }


        public void StartTracker(Type thisType)
        {
            StartTracker(thisType == null ? string.Empty : thisType.ToString(), string.Empty, string.Empty);

        }

        public void StartTracker(Type thisType, string className)
        {
            StartTracker(thisType == null ? string.Empty : thisType.ToString(), className, string.Empty);
        }

        public void StartTracker(string thisType, string className, string methodName)
        {
            // The start time is taken before the isStarted check, so a repeated call resets the
            // timing base without writing a new start record.
            startTime = DateTime.Now;
            if (isStarted)
            {
                return;
            }
            Dictionary<string, string> cr = new Dictionary<string, string>();
            cr["ai"] = "start";

            if (string.IsNullOrEmpty(thisType))
            {
                // A null or empty type is reported as static in both the record and the signature.
                thisType = "static";
            }

            StackFrame topOfStack = null;

            // The stack is walked only when a name is missing, because explicit names make the
            // caller frame unnecessary.
            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(methodName))
            {
                topOfStack = GetTopOfStack(null);
            }


            // Each name falls back from the explicit argument to the caller frame's declaring type
            // or method name, then to a fixed placeholder; for example, type Shop.Cart with no
            // names, called from Checkout.Pay, gives Shop.Cart.Checkout.Pay.
            string newClassName = !string.IsNullOrEmpty(className) ? className : topOfStack != null ? topOfStack.GetMethod().DeclaringType.Name : "CustomClass";

            string newMethodName = !string.IsNullOrEmpty(methodName) ? methodName : topOfStack != null ? topOfStack.GetMethod().Name : "CustomMethod";

            joinPointSignature = string.Format("{0}.{1}.{2}", thisType, newClassName, newMethodName);

            cr["this"] = thisType;
            cr["cn"] = !string.IsNullOrEmpty(className) ? className : topOfStack != null ? topOfStack.GetMethod().DeclaringType.Name : "CustomClass";
            cr["mn"] = !string.IsNullOrEmpty(methodName) ? methodName : topOfStack != null ? topOfStack.GetMethod().Name : "CustomMethod";

            string json = CalteRioTraceGenerator.GetStartTrace(cr);
            System.Diagnostics.Trace.Write(json);
            isStarted = true;
        }

        public void StopTracker()
        {
            endTime = DateTime.Now;
            StopTrackerPrivate(false);
            isStopped = true;
        }

        private void StopTrackerPrivate(bool hasError)
        {
            Dictionary<string, string> cr = new Dictionary<string, string>();
            cr["ai"] = hasError ? "stoperror" : "stop";
            cr["jp"] = joinPointSignature;
            // Elapsed time is the difference between the two DateTime.Now readings; for example,
            // 1.5 seconds gives 1500.
            cr["et"] = (endTime - startTime).TotalMilliseconds.ToString();
            string json = CalteRioTraceGenerator.GetStartTrace(cr);
            System.Diagnostics.Trace.WriteLine(json);
        }


        /// <summary>
        /// Emits the stop record with the action stoperror instead of stop, using the same
        /// signature and timing.
        /// </summary>
        public void StopTracker(Exception e)
        {
            endTime = DateTime.Now;
            StopTrackerPrivate(true);
            isStopped = true;
        }

        public void Dispose()
        {
            if (!isStopped)
            {
                StopTracker();
            }
        }

        /// <summary>
        /// Returns null only when the stack has no frames, which callers handle by using the
        /// placeholder names.
        /// </summary>
        private StackFrame GetTopOfStack(Exception lastException)
        {
            System.Diagnostics.StackTrace stackTrace = null;
            if (lastException != null)
            {
                stackTrace = new System.Diagnostics.StackTrace(lastException);
            }
            else
            {
                stackTrace = new System.Diagnostics.StackTrace();
            }

            StackFrame topFrame = null;

            // Walks from the innermost frame outward and keeps the first one whose assembly name
            // has none of the listed markers; if every frame matches, the outermost frame is
            // returned.
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                topFrame = stackTrace.GetFrame(i);
                System.Reflection.MethodBase methodBase = topFrame.GetMethod();
                //First frame not in the agent's own assemblies
                if (
                    !
                    (
                        methodBase.Module.Assembly.FullName.Contains("DotNetAgent") ||
                         methodBase.Module.Assembly.FullName.Contains("Instrumenter") ||
                          methodBase.Module.Assembly.FullName.Contains("JSONAdaptor") ||
                           methodBase.Module.Assembly.FullName.Contains("Hardcodet")
                        )
                     )
                {
                    break;
                }
            }
            return topFrame;
        }


    }


}
