/*
 * Samples the stack traces of up to ten registered threads at a fixed interval and aggregates
 * their frames per thread into a payload sent under the "thread_profiler" operation. Run blocks
 * while StartSampling asks each live ThreadProfilingData to capture its stack. Each
 * ThreadProfilingData holds ResultCallback, which puts thread info on a ProcessingQueue, and the
 * queue's handler turns frames into MethodModel entries kept per thread in threadMethods.
 * Communicate hands out the ThreadData gathered so far, and Clear, which Stop also calls, discards
 * it, so data must be read before stopping.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Dalvavio.Threading;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.ThreadProfiling;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util.ThreadProfiling;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.ThreadProfiling
{
    public class ThreadProfilingSampler:IThreadProfilingSampler, IAgentCommunicator
    {
        /// <summary>
        /// Separates capture from aggregation: sampling only enqueues, and the queue's
        /// "ThreadProfiler" worker does the frame processing.
        /// </summary>
        private ProcessingQueue<IThreadInfo> threadProfilerQueue;        
        /// <summary>
        /// Registered threads to sample, keyed by managed thread id; additions stop at MAX_THREADS.
        /// </summary>
        private ConcurrentDictionary<int, IThreadProfilingData> backgroundThreads;
        private ConcurrentDictionary<int, ThreadData> threadMethods;//key is thread id        
        /// <summary>
        /// Caps both the threads registered for sampling and the threads admitted into
        /// threadMethods.
        /// </summary>
        private int MAX_THREADS = 10;

        /// <summary>
        /// count and numberOfSamples are re-read on each loop pass, so ResetConfiguration changes a
        /// run already in progress.
        /// </summary>
        private int count = 0;
        private int numberOfSamples = 0;
        /// <summary>
        /// While false, the sampling loop keeps going; setting it true, from the loop or from Stop,
        /// ends the loop after the current sleep.
        /// </summary>
        public bool IsIdle { get; private set; }
        public bool IsRunning { get; private set; }
        public ThreadProfilingSampler()
        {
            IsIdle = true;
            backgroundThreads = new ConcurrentDictionary<int, IThreadProfilingData>();
            threadMethods = new ConcurrentDictionary<int, ThreadData>();
            Initialize();
        }

        /// <summary>
        /// Creates the queue once and subscribes both handlers; here it is called only from the
        /// constructor.
        /// </summary>
        private void Initialize()
        {
            if (threadProfilerQueue == null)
                threadProfilerQueue = new ProcessingQueue<IThreadInfo>(log:AgentLogger.Instance.Log, threadName:"ThreadProfiler");

            threadProfilerQueue.DoWork += new ProcessingQueue<IThreadInfo>.DoWorkDlgt(threadProfilerQueue_DoWork);
            threadProfilerQueue.WorkException += new ProcessingQueue<IThreadInfo>.WorkExceptionDlgt(threadProfilerQueue_WorkException);
        }

        /// <summary>
        /// Blocks for about durationInSec. Any exception, including division by zero when
        /// samplingIntervalInSec is 0, is logged and leaves IsRunning false.
        /// </summary>
        public void Run(IConfigurationManager configManager, int durationInSec, int samplingIntervalInSec)
        {
            try
            {

            IsRunning = true;
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Starting Thread Profiling Sampler..");
            IsIdle = false;

            StartSampling(configManager, durationInSec, samplingIntervalInSec);
            IsRunning = false;

            }
            catch (Exception exOuter)
            {
                IsRunning = false;
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}",exOuter.ToString());
            }
        }

        /// <summary>
        /// Ends sampling after the current sleep and discards collected methods; registered threads
        /// stay in backgroundThreads.
        /// </summary>
        public void Stop()
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Stopping Thread profiler sampler..");
            IsRunning = false;
            IsIdle = true;

            Clear();
        }

        public void Reset()
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Resetting Thread profiler sampler..");
            Stop();
        }

        /// <summary>
        /// Integer division sets the sample count: 60 over 10 gives 6 samples, and 25 over 10 gives
        /// 2.
        /// </summary>
        public void ResetConfiguration(int durationInSec,int samplingIntervalInSec)
        {
            numberOfSamples = durationInSec / samplingIntervalInSec;
            count = 0;
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Resetting sampler config for OnDemand..");
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("numberOfSamples {0}, count :{1}",numberOfSamples,count);
        }

        private void StartSampling(IConfigurationManager configManager,int durationInSec, int samplingIntervalInSec)
        {
            numberOfSamples = durationInSec/samplingIntervalInSec;
            count = 0;
            // At least one sample is taken even when the duration is shorter than the interval: 5
            // over 10 gives 0, and the first pass makes count 1, which is already at least 0. The
            // loop also sleeps once more after the last sample before it exits.
            while (!IsIdle)
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Sampling number : " + (count+1));
                PerformAggregation(configManager);
                count++;
                if (count >= numberOfSamples)
                    IsIdle = true;
                Thread.Sleep(samplingIntervalInSec * 1000);
            }
        }

        /// <summary>
        /// A thread is added only while fewer than MAX_THREADS are registered. Adding the same
        /// thread id again keeps the existing entry and discards the new ThreadProfilingData.
        /// </summary>
        public void AddCurrentThread(Thread currentThread)
        {
            try
            {
                if (currentThread != null)
                {
                    ThreadProfilingData threadInfo = new ThreadProfilingData(currentThread,ResultCallback);
                    if(backgroundThreads.Count < MAX_THREADS)
                    {
                        backgroundThreads.GetOrAdd(currentThread.ManagedThreadId, threadInfo);
                    }
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
        }

        /// <summary>
        /// Receives each IThreadInfo handed back from a ThreadProfilingData and only enqueues it;
        /// aggregation happens in threadProfilerQueue_DoWork.
        /// </summary>
        private void ResultCallback(IThreadInfo threadInfo)
        {
            try
            {
                if (threadProfilerQueue != null)
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Adding StackTrace to Queue..");
                    threadProfilerQueue.QueueForWork(threadInfo);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
        }

        /// <summary>
        /// Before the thread is dropped, its CPU time is copied into its ThreadData, when that
        /// thread has recorded methods, so the value outlives the registration.
        /// </summary>
        public void RemoveCurrentThread(int threadId)
        {
            try
            {
                if(backgroundThreads.ContainsKey(threadId))
                {

                    IThreadProfilingData threadInfo = null;
                    bool isRemoved = backgroundThreads.TryRemove(threadId, out threadInfo);
                    if(isRemoved)
                    {
                        if(threadInfo!=null)
                        {
                            long cpuTime = threadInfo.GetCPUTime();
                            if(threadMethods.ContainsKey(threadId))
                            {
                                ThreadData threadData = threadMethods[threadId];
                                if(threadData != null)
                                    threadData.SetCPUTime(cpuTime);
                            }
                        }
                        threadInfo = null;
                    }

                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
        }
        
        /// <summary>
        /// Stack depth is re-read from config for each thread on every pass; dead or null entries
        /// are skipped but stay registered until RemoveCurrentThread.
        /// </summary>
        private void PerformAggregation(IConfigurationManager configManager)
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Aggregating the thread stack trace. Total Threads:" + backgroundThreads.Count);
                foreach (KeyValuePair<int, IThreadProfilingData> kvp in backgroundThreads)
                {
                    if (kvp.Value != null && kvp.Value.IsAlive)
                    {
                        kvp.Value.SetStackTrace(configManager.GetCurrentConfig<IAgentConfig>().ProfilingStackTraceDepth);
                    }
                    else
                    {
                        if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Thread is not alive..");
                    }
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
        }

        /// <summary>
        /// Admits a new thread while the map holds ten or fewer, so the map can reach eleven
        /// entries; threads already present always keep accumulating.
        /// </summary>
        void threadProfilerQueue_DoWork(object sender, ProcessingQueueEventArgs<IThreadInfo> args)
        {
            try
            {
                if (args != null)
                {                    
                    if (args.Work != null)
                    {
                        if(threadMethods.Count <=  MAX_THREADS || threadMethods.ContainsKey(args.Work.ThreadId))
                        {
                            TrackStackTrace(args.Work);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
        }

        /// <summary>
        /// Each frame becomes a MethodModel of assembly, declaring type and raw method name; frames
        /// that fail to convert are skipped.
        /// </summary>
        private void TrackStackTrace(IThreadInfo threadInfo)
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Processing StackTrace from Queue..");
                IList <IStackFrame> frames = null;
                if(threadInfo != null && threadInfo.StackTrace != null)
                    frames = threadInfo.StackTrace.Frames;

                if(frames!=null)
                {
                    foreach (IStackFrame frame in frames)
                    {
                        MethodModel methodModel = GetMethodModel(frame);
                        if (methodModel != null)
                        {
                            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Getting frame.." + methodModel.ToString());
                            AddMethod(threadInfo.ThreadId, methodModel);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("ex: " + e.ToString());
            }
        }
        
        /// <summary>
        /// ContainsKey followed by GetOrAdd means two racing creations still leave a single
        /// ThreadData for the id.
        /// </summary>
        private void AddMethod(int threadId, MethodModel method)
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Adding method for thread {0}", threadId);

                if (method == null) return;
                if(!threadMethods.ContainsKey(threadId))
                {
                    ThreadData methodList = new ThreadData(threadId);
                    threadMethods.GetOrAdd(threadId, methodList);            
                }

                threadMethods[threadId].AddMethod(method);                
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Thread Count : " + threadMethods.Count);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }            
        }

        /// <summary>
        /// Returns null when construction throws, and TrackStackTrace then skips that frame.
        /// </summary>
        private MethodModel GetMethodModel(IStackFrame frame)
        {
            MethodModel model = null;
            try
            {
                model = new MethodModel(frame.AssemblyName, frame.DeclaringType, frame.RawMethodName);
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
            return model;
        }

        /// <summary>
        /// Queue failures are logged only at debug level and otherwise ignored.
        /// </summary>
        void threadProfilerQueue_WorkException(object sender, ProcessingQueueExceptionEventArgs args)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Exception occured while working with ThreadProfiler. {0}", args.Exception.Message);
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("st: {0}", args.Exception.StackTrace.ToString());

        }

        #region IAgentCommunicator Members

        /// <summary>
        /// True once any thread has recorded a method, and stays true until Clear.
        /// </summary>
        public bool CanCommunicate { get { return threadMethods.Count > 0; } }

        /// <summary>
        /// AgentIPCService.Send passes this name to the protocol along with the payload from
        /// Communicate.
        /// </summary>
        public string Operation { get { return "thread_profiler"; } }

        public List<IProtocolWriter> Communicate()
        {
            return GetThreadProfileDataToSend();
        }

        /// <summary>
        /// Each ThreadData is returned as an IProtocolWriter. The map is not emptied, so repeated
        /// calls return the same threads until Clear.
        /// </summary>
        private List<IProtocolWriter> GetThreadProfileDataToSend()
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("GetThreadProfileDataToSend.. No. of threads: {0}", threadMethods.Count);
            List<IProtocolWriter> queues = new List<IProtocolWriter>();

            try
            {
                foreach (ThreadData threadData in threadMethods.Values)
                {
                    queues.Add(threadData);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }

            return queues;         
        }

        /// <summary>
        /// Clears each ThreadData before emptying the map, so nothing collected survives a Stop or
        /// Reset.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Clearing methods...");
                foreach (ThreadData model in threadMethods.Values)
                {
                    model.Clear();
                }
                threadMethods.Clear();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: " + e.ToString());
            }
        }
        #endregion
    }
}
