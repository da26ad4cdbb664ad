using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Instrumenter.Factories.Custom;
using DotNetAgent.Util.Exceptions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.ApiImpl
{
    /// <summary>
    /// Reads what the public API (DotNetAgent.Api.CustomTracker) writes to System.Diagnostics.Trace:
    /// a start object {"ai":"start","this":T,"cn":C,"mn":M} (written without a line break) and a
    /// stop object {"ai":"stop"|"stoperror","jp":"T.C.M","et":ms}. Text is gathered per thread and
    /// every complete {...} in it is read, so a start and a stop on one line are both seen; other
    /// trace text is ignored. A start opens a custom-method tracker named "T.C.M" (the API's join
    /// point), a stop finishes the latest open tracker of that name on the thread, "stoperror"
    /// with an error on it.
    /// </summary>
    public class CalteRioTraceListener : TraceListener
    {
        [ThreadStatic]
        private static StringBuilder pending;

        [ThreadStatic]
        private static List<KeyValuePair<string, object>> openTrackers;

        /// <summary>
        /// Set while this thread dispatches, so trace output written by the agent itself meanwhile
        /// is not read back.
        /// </summary>
        [ThreadStatic]
        private static bool reading;

        public override void Write(string message)
        {
            Read(message, false);
        }

        /// <summary>
        /// A line end drops an unclosed '{' left over from text that was no API object.
        /// </summary>
        public override void WriteLine(string message)
        {
            Read(message, true);
        }

        private void Read(string message, bool lineEnd)
        {
            if ((string.IsNullOrEmpty(message) && !lineEnd) || reading)
                return;
            reading = true;
            try
            {
                if (pending == null)
                    pending = new StringBuilder();
                pending.Append(message);
                string text = pending.ToString();
                int consumed = 0;
                int start;
                while ((start = text.IndexOf('{', consumed)) >= 0)
                {
                    int end = text.IndexOf('}', start);
                    if (end < 0)
                    {
                        consumed = start;
                        break;
                    }
                    // The objects are flat, so the last '{' before the '}' opens it.
                    start = text.LastIndexOf('{', end);
                    Dispatch(text.Substring(start, end - start + 1));
                    consumed = end + 1;
                }
                if (start < 0 || lineEnd)
                    consumed = text.Length;
                pending.Remove(0, consumed);
            }
            catch (Exception e)
            {
                pending = null;
                AgentLogger.Instance.Log.ErrorFormat("CalteRioTraceListener: {0}", e.ToString());
            }
            finally
            {
                reading = false;
            }
        }

        private void Dispatch(string json)
        {
            Hashtable entry = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
            if (entry == null || entry["ai"] == null)
                return;
            switch (GetOption(entry["ai"].ToString()))
            {
                case APIOption.Start:
                    StartTracker(Convert.ToString(entry["this"]), Convert.ToString(entry["cn"]), Convert.ToString(entry["mn"]));
                    break;
                case APIOption.Stop:
                    StopTracker(Convert.ToString(entry["jp"]), false);
                    break;
                case APIOption.Error:
                    StopTracker(Convert.ToString(entry["jp"]), true);
                    break;
            }
        }

        private static APIOption GetOption(string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "start": return APIOption.Start;
                case "stop": return APIOption.Stop;
                case "stoperror": return APIOption.Error;
                default: return APIOption.Default;
            }
        }

        private static void StartTracker(string thisType, string className, string methodName)
        {
            string joinPoint = string.Format("{0}.{1}.{2}", thisType, className, methodName);
            IJointPointSignature signature = new JointPointSignature(thisType, joinPoint, className, "POCO");
            object tracker = CustomMethodTrackerFactory.InvokeTracker(signature);
            if (openTrackers == null)
                openTrackers = new List<KeyValuePair<string, object>>();
            // Kept even when no tracker was made, so that its stop pairs with this start.
            openTrackers.Add(new KeyValuePair<string, object>(joinPoint, tracker));
        }

        private static void StopTracker(string joinPoint, bool hasError)
        {
            if (openTrackers == null)
                return;
            for (int i = openTrackers.Count - 1; i >= 0; i--)
            {
                if (openTrackers[i].Key != joinPoint)
                    continue;
                ITracker tracker = openTrackers[i].Value as ITracker;
                openTrackers.RemoveAt(i);
                if (tracker == null)
                    return;
                if (hasError)
                    tracker.Exception = new ExceptionModel("Custom tracker stopped with an error: " + joinPoint, "CustomTrackerError");
                CustomMethodTrackerFactory.FinishTracker(tracker, joinPoint);
                return;
            }
        }
    }
}
