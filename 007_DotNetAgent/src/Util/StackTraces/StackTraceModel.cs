/*
 * Captures a stack trace from the current thread, from an exception or from a given StackTrace,
 * and keeps up to frameCount StackFrameModel entries in Frames. Each constructor builds the trace
 * and hands it to FillTrace. FillTrace drops agent frames and any frames the overridable
 * IsIgnoreFrame rejects. AddInnerTraceAtTop can then put another trace in front, and the JSON
 * methods serialize the result frame by frame. Capture errors are logged, and any frames already
 * collected are kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using DotNetAgent.BasicTypes.StackTraces;
using System.Security;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.StackTraces
{
    public class StackTraceModel : IStackTrace
    {
        public IStackTraceIdentifier StackTraceID { get; private set; }

        public IList<IStackFrame> Frames { get; private set; }

        /// <summary>
        /// Starts at 0 and changes only through IncrementRetrievelCount.
        /// </summary>
        public int RetrivelCount { get; private set; }

        public StackTraceModel(int frameCount)
        {
            Initialize(frameCount);
        }

        public StackTraceModel(int frameCount, Exception e)
        {
            Initialize(frameCount, e);
        }

        public StackTraceModel(int frameCount, StackTrace st)
        {
            Initialize(frameCount, st);
        }

        /// <summary>
        /// Method counts the number of time the trace data
        /// gets incremented
        /// </summary>
        public void IncrementRetrievelCount()
        {
            RetrivelCount++;
        }

        public IEnumerable<Object> GetJsonMap()
        {
            List<Object> stacktrace = new List<Object>();
            if (Frames != null)
            {
                for (int count = 0; count < Frames.Count; count++)
                {
                    stacktrace.Add(Frames[count].GetJsonMap());
                }
            }
            return stacktrace;
        }

        public IEnumerable<Object> GetJsonMapForAllTrace()
        {
            List<Object> stacktrace = new List<Object>();
            if (Frames != null)
            {
                for (int count = 0; count < Frames.Count; count++)
                {
                    stacktrace.Add(Frames[count].GetJsonMapForAllTrace());
                }
            }
            return stacktrace;
        }

        #region Initialize Stack Trace Model

        public void FillTrace(StackTrace trace, int frameCount)
        {
            try
            {
                // Frames are filled only while the list is empty, so a second call on a model that
                // already has frames changes nothing.
                if (Frames.Count == 0)
                {
                    StackFrame[] frames = null;
                    if (trace != null)
                        frames = trace.GetFrames();

                    // A null trace, or one with no frame array, leaves Frames empty.
                    if (frames == null) return;

                    StackFrame initialFrame = null;
                    StackFrame finalFrame = null;

                    for (int i = 0; i < frames.Length; i++)
                    {
                        var frameModel = new StackFrameModel(frames[i]);

                        // Skipped frames do not count toward frameCount.
                        if (frameModel.IsDotNetProfilerFrame) continue;

                        if (IsIgnoreFrame(frameModel))
                            continue;
                        if (i == 0)
                            initialFrame = frames[i];
                        if (i == frames.Length-1)
                            finalFrame = frames[i];
                        
                        Frames.Add(frameModel);
                        // Stops once frameCount frames are kept. With frameCount 3 and frames
                        // [agent, A, B, C, D], the agent frame is skipped and A, B and C are kept.
                        // A frameCount of 0 or less still keeps one frame, because the test runs
                        // after the add.
                        if (frameCount <= Frames.Count)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", e);
            }
        }

        public void AddInnerTraceAtTop(IStackTrace stackTrace)
        {
            try
            {
                if (stackTrace != null)
                {
                    // Walking the inner trace backwards and inserting each frame at index 0 keeps
                    // its order: inner [X, Y] on Frames [A] gives [Y, A] and then [X, Y, A]. The
                    // result is not cut back to frameCount.
                    for (int count = stackTrace.Frames.Count - 1; count >= 0; count--)
                    {
                        Frames.Insert(0, stackTrace.Frames[count]);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", e);
            }
        }

        /// <summary>
        /// The base version keeps every frame; ThreadStackTraceModel overrides it to drop frames by
        /// assembly or method name.
        /// </summary>
        protected virtual bool IsIgnoreFrame(IStackFrame frame)
        {
            return false;
        }

        private void Initialize(int frameCount, Exception e = null)
        {
            if (Frames != null)
            {
                Frames.Clear();
            }
            else
            {
                // Here frameCount only sets the initial capacity; FillTrace applies the actual
                // cap.
                Frames = new List<IStackFrame>(frameCount);
            }

            try
            {
                StackTrace trace = null;
                // An exception yields the frames it passed through. Otherwise the skip count of 2
                // drops the two innermost frames, this Initialize and the calling constructor.
                // Both calls pass true so that file names and line numbers are captured.
                if (e != null) {
                    trace = new StackTrace(e, true);  //Stack trace obtained from Exception
                } else {
                    //UPDATE: Method index value if any functions added inside the agent
                    trace = new StackTrace(2, true);  //Stack trace from CurrentThread
                }
                FillTrace(trace, frameCount);     
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex);
            }
        }

        private void Initialize(int frameCount, StackTrace trace)
        {
            if (Frames != null)
            {
                Frames.Clear();
            }
            else
            {
                Frames = new List<IStackFrame>(frameCount);
            }

            try
            {
                // A null trace falls back to the current thread's stack and skips the same two
                // innermost frames.
                if (trace == null)
                {
                    trace = new StackTrace(2, true);
                }
                FillTrace(trace, frameCount);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("ex: {0}", ex);
            }
        }

        #endregion
    }
}
