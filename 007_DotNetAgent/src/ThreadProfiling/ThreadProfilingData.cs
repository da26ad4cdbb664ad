/*
 * Wraps one managed thread for sampling: it reports the CPU time used since the previous reading
 * and whether the thread is still alive. On demand it captures the thread's stack and delivers it
 * through the callback given at construction. Capture suspends the target thread, reads its frames
 * and resumes it, while a helper thread keeps resuming the target every 200 ms until capture
 * finishes. Only the first constructor records a starting CPU reading and only the second stores a
 * callback, so SetStackTrace delivers nothing for objects built with the first.
 */
using System;
using System.Linq;
using System.Threading;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.Util.StackTraces;
using DotNetAgent.BasicTypes.ThreadProfiling;
using DotNetAgent.Util.ThreadProfiling;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util;
using System.Diagnostics;

namespace DotNetAgent.ThreadProfiling
{
    public class ThreadProfilingData : IThreadProfilingData
    {
        private CallbackMethod callback;
        private TimeSpan cpuTime;

        private Thread threadData = null;

        public ThreadProfilingData(Thread thread)
        {
            threadData = thread;            
            // The reading is treated as TimeSpan ticks of 100 ns each, and GetCPUTime truncates
            // the difference to whole milliseconds; for example, 15,000 ticks gives 1.
            cpuTime = new TimeSpan(ThreadTimerUtility.GetThreadTime());
        }

        public ThreadProfilingData(Thread thread,CallbackMethod callbackDelegate)
        {
            threadData = thread;
            // cpuTime is not set here, so it starts at zero and the first GetCPUTime call returns
            // the whole reading.
            callback = callbackDelegate;
        }

        /// <summary>
        /// Returns the difference from the stored value, then stores the new reading, so the next
        /// call returns the time used since this one. Example: 5000 ms then 8000 ms gives 5000, then
        /// 3000.
        /// </summary>
        public long GetCPUTime()
        {
           TimeSpan diff= new TimeSpan(ThreadTimerUtility.GetThreadTime());
           TimeSpan delta = diff - cpuTime;
           cpuTime = diff;
           return (long)delta.TotalMilliseconds;
        }

        public void SetStackTrace(int stackTraceDepth)
        {
            try
            {
                if (threadData != null)
                {
                    AgentLogger.Instance.Log.Debug("Getting Stacktrace for thread..");
                    // A null result skips the callback, as does a missing callback.
                    StackTrace stackTraceFrames = GetStackTrace(threadData);
                    if (stackTraceFrames != null)
                    {
                        IStackTrace stackTrace = new ThreadStackTraceModel(stackTraceDepth, stackTraceFrames);
                        IThreadInfo threadInfo = new ThreadInfo(threadData.ManagedThreadId, stackTrace);
                        if (callback != null)
                            callback.Invoke(threadInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + ex.ToString());
            }           
        }

        public bool IsAlive
        {
            get
            {
                bool val = false;
                if (threadData != null)
                    val = threadData.IsAlive;
                return val;
            }
        }

        private StackTrace GetStackTrace(Thread targetThread)
        {
            Thread fallbackThread;
            using (var fallbackThreadReady = new ManualResetEvent(false))
            {
                using (var exitedSafely = new ManualResetEvent(false))
                {
                    fallbackThread = new Thread(() =>
                    {
                        // The helper signals readiness before it starts looping, so the target is
                        // suspended only after the helper is running.
                        fallbackThreadReady.Set();
                        while (!exitedSafely.WaitOne(200))
                        {
                            try
                            {
                                targetThread.Resume();
                            }
                            catch (Exception)
                            { }
                        }
                    });
                    fallbackThread.Name = "GetStackFallbackThread";
                    try
                    {
                        fallbackThread.Start();
                        fallbackThreadReady.WaitOne();
                        // This StackTrace constructor requires the target thread to be suspended.
                        // If the capture throws ThreadStateException, the result is null. A
                        // failure in Suspend itself propagates to SetStackTrace's catch, which
                        // logs it.
                        targetThread.Suspend();

                        StackTrace capturedStackTrace = null;
                        try
                        {
                            capturedStackTrace = new StackTrace(targetThread, true);
                        }
                        catch (ThreadStateException)
                        {
                        }
                        finally
                        {
                            try
                            {
                                // Resume throws ThreadStateException when the thread is no longer
                                // suspended, for example after the helper has already resumed it;
                                // that exception is ignored.
                                targetThread.Resume();
                            }
                            catch (ThreadStateException)
                            {
                            }
                        }

                        return capturedStackTrace;
                    }
                    finally
                    {
                        // Stops the helper's loop and waits for the helper to exit before the
                        // using blocks dispose both events.
                        exitedSafely.Set();
                        fallbackThread.Join();
                    }
                }
            }
        }
    }
}
