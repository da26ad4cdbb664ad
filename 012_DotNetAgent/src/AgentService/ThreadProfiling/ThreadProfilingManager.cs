/*
 * Collects thread stack samples sent as JSON, reports them to the server and promotes the most
 * often seen methods into the custom instrumentation file. StoreMethods parses each sample,
 * tallies methods in userMethods and groups them per thread in threadMethods. Execute sends the
 * per-thread data as thread_profiler, copies the top methods into methodsForCustomInst and clears
 * both maps, so each report covers only samples since the previous one. When Execute runs during
 * local minute 00:00, the accumulated methods are merged into the custom instrumentation JSON file
 * and all application pools are recycled. Exceptions in StoreMethods and Execute are caught and
 * logged, not rethrown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.ThreadProfiling;
using DotNetAgent.Util.ThreadProfiling;
using DotNetAgent.Util;
using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using WebServerManager.Util;

namespace DotNetAgent.AgentService.ThreadProfiling
{
    public class ThreadProfilingManager : IThreadProfilingManager
    {
        /// <summary>
        /// Keyed by MethodModel.ToString(). The value's Count is the tally used to pick the top
        /// methods.
        /// </summary>
        private ConcurrentDictionary<string, MethodModel> userMethods = new ConcurrentDictionary<string, MethodModel>();
        /// <summary>
        /// Keyed by thread ID. It holds at most MAX_THREADS entries per cycle, because StoreMethods
        /// checks the count before each thread and each thread adds at most one entry.
        /// </summary>
        private ConcurrentDictionary<int, ThreadData> threadMethods = new ConcurrentDictionary<int, ThreadData>();
        /// <summary>
        /// Accumulates across reporting cycles and is emptied only after a successful write in
        /// UpdateCustomInstrumentConfig, so the same method can appear more than once.
        /// </summary>
        private List<MethodModel> methodsForCustomInst = new List<MethodModel>();

        /// <summary>
        /// The Unix epoch, used as the zero point for CurrMilliSeconds.
        /// </summary>
        private readonly DateTime baseTime = new DateTime(1970,1,1,0,0,0);
        private const int MAX_THREADS = 10;
        /// <summary>
        /// Together with MINUTE, this is the local time 00:00 at which Execute merges methods into
        /// the custom instrumentation file.
        /// </summary>
        private const int HOUR = 0;
        private const int MINUTE = 0;

        protected long CurrMilliSeconds
        {
            get
            {
                // Milliseconds since the Unix epoch in UTC. For example, 1.5 seconds after the
                // epoch gives 1500.
                return (long)(DateTime.UtcNow - baseTime).TotalMilliseconds;
            }
        }
        /// <summary>
        /// The default number of top methods promoted each cycle. It is replaced by the agent
        /// config's ProfilingTopMethodCount whenever a config manager is supplied.
        /// </summary>
        private int topMethodCount = 10;

        public IAgentCommunicationService CommunicationService { get; private set; }
        public ThreadProfilingManager(IAgentCommunicationService communicationService)
        {
            this.CommunicationService = communicationService;
        }

        public void StoreMethods(string jsonData)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonData))
                {
                    AgentLogger.Instance.Log.Error("Thread profiling JSON data to convert is empty..");
                    return;
                }

                object jsonObj = JSONFormatter.Instance.ToObject(jsonData);

                if (jsonObj == null)
                {
                    AgentLogger.Instance.Log.Error("Thread profiling JSON data after conversion is null..");
                    return;
                }

                ArrayList dataList = jsonObj as ArrayList;

                if(dataList == null)
                {
                    AgentLogger.Instance.Log.Error("Not able to convert Thread profiling data to dataList.");
                    return;
                }

                // The thread list sits at index 2 of the top-level array. A shorter array throws,
                // and the catch below logs it.
                ArrayList methodList = dataList[2] as ArrayList;
                if(methodList == null)
                {
                    AgentLogger.Instance.Log.Error("Not able to take index 2 from Thread profiling dataList. Metric list does not exist.");
                    return;
                }

                if(methodList.Count == 0)
                {
                    AgentLogger.Instance.Log.Error("Method list is empty.");
                    return;
                }

                AgentLogger.Instance.Log.Debug("User threads received: " + methodList.Count);
                foreach(object obj in methodList)
                {
                    // Once 10 threads are tracked the whole loop stops. Samples later in the list
                    // are dropped even for threads already tracked, until Clear runs.
                    if(threadMethods.Count == MAX_THREADS)
                    {
                        break;
                    }
                    // An element that is not a JSON object, or that lacks a stacktrace, throws and
                    // ends processing of the remaining threads through the catch.
                    Hashtable threadData = obj as Hashtable;
                    int threadID = Convert.ToInt32(threadData["threadID"]);
                    ArrayList stackList = threadData["stacktrace"] as ArrayList;
                    Hashtable currMethodData = threadData["currMethod"] as Hashtable;
                    long cpuTime = 0;
                    // cputime is optional and defaults to 0.
                    if(threadData.ContainsKey("cputime"))
                    {
                        cpuTime = Convert.ToInt64(threadData["cputime"]);
                    }

                    foreach (Hashtable method in stackList)
                    {
                        if (method != null)
                        {
                            long count = Convert.ToInt64(method["count"]);
                            MethodModel methodModel = new MethodModel(method["assembly"].ToString(),
                                                                      method["class"].ToString(),
                                                                      method["method"].ToString(),
                                                                      count);

                            // A new method keeps the count from the JSON, while a repeat adds only
                            // 1. For example, a method first seen with count 5 has 5, and after
                            // being seen again with count 7 it has 6.
                            if(!userMethods.ContainsKey(methodModel.ToString()))
                            {
                                userMethods.GetOrAdd(methodModel.ToString(), methodModel);
                            }
                            else
                            {
                                userMethods[methodModel.ToString()].Count += 1;
                            }

                            // Every stack frame, new or repeated, is also recorded against its
                            // thread.
                            AddThreadMethod(threadID, methodModel);
                        }
                    }

                    // The current method is attached only when the thread already exists in
                    // threadMethods, which needs at least one non-null stack frame.
                    if(currMethodData != null)
                    {
                        MethodModel methodModel = new MethodModel(currMethodData["assembly"].ToString(),
                                                                      currMethodData["class"].ToString(),
                                                                      currMethodData["method"].ToString(),
                                                                      1);

                        SetAdditionalInfo(threadID, cpuTime, methodModel);
                    }
                }

                AgentLogger.Instance.Log.Debug("Total user methods: " + this.userMethods.Count);
            }
            catch (Exception ex)
            {
                // Failures here are logged only at debug level.
                AgentLogger.Instance.Log.Debug("Ex at StoreMethods: " + ex.ToString());
            }
        }

        #region AddThreadMethod
        private void AddThreadMethod(int threadId, MethodModel method)
        {
            // After the existence check, the indexer below reads whichever ThreadData ended up
            // stored for this ID.
            if(!threadMethods.ContainsKey(threadId))
            {
                ThreadData threadData = new ThreadData(threadId);
                threadMethods.GetOrAdd(threadId, threadData);
            }

            threadMethods[threadId].SetMethod(method);
        }
        #endregion

        #region SetAdditionalInfo
        private void SetAdditionalInfo(int threadId, long cpuTime, MethodModel topMethod)
        {
            // Threads with no recorded stack frames are skipped, so their current method and CPU
            // time are discarded.
            if(threadMethods.ContainsKey(threadId))
            {
                threadMethods[threadId].SetTopMethod(topMethod);
                threadMethods[threadId].SetCPUTime(cpuTime);
            }
        }
        #endregion

        public void Clear()
        {
            // Each ThreadData is cleared before the map itself is emptied.
            foreach(ThreadData threadData in threadMethods.Values)
            {
                threadData.Clear();
            }
            this.threadMethods.Clear();
            this.userMethods.Clear();
        }

        public void Execute(IConfigurationManager configManager)
        {
            try
            {
                // Nothing is sent or promoted when no thread data was stored since the last cycle.
                if(threadMethods.Count > 0)
                {
                    string payLoad = GetPayLoad();
                    this.CommunicationService.CommProtocol.Send("thread_profiler", payLoad, null);
                    // This must run before Clear, because it reads userMethods to choose the top
                    // methods.
                    this.AddForCustomInstrumentation(configManager);
                    this.Clear();
                }

                // Check for custom instrumentation once in a day
                if(DateTime.Now.Hour == HOUR)
                {
                    // Both checks use local time. If Execute is not called within that minute the
                    // update waits until the next day. Repeated calls within the minute redo it,
                    // but after a success they find methodsForCustomInst empty unless a cycle has
                    // added methods since.
                    if(DateTime.Now.Minute == MINUTE)
                    {
                        this.UpdateCustomInstrumentConfig(configManager);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Debug("Ex at Execute: " + ex.ToString());
            }
        }

        #region GetPayLoad
        private string GetPayLoad()
        {
            IList<object> threadList = new List<object>();
            foreach(ThreadData threadData in threadMethods.Values)
            {
                // Each thread contributes its server JSON as a dictionary, and anything else
                // becomes a null entry.
                threadList.Add(threadData.GetJsonToServer() as Dictionary<string, object>);
            }

            // The payload has the shape [start, end, threads]. Both timestamps are read now, so
            // they differ only by the time between the two reads.
            string payLoad = JSONFormatter.Instance.ToJSON(
                new List<object>()
                    {
                        CurrMilliSeconds, //start time
                        CurrMilliSeconds, //end time
                        threadList  
                    });
            return payLoad;
        }
        #endregion

        #region AddForCustomInstrumentation
        private void AddForCustomInstrumentation(IConfigurationManager configManager)
        {
            if(configManager != null)
            {
                this.topMethodCount = configManager.GetCurrentConfig<IAgentConfig>().ProfilingTopMethodCount;
            }
            AgentLogger.Instance.Log.Debug("Sorting methods..");
            // SortMethods rebuilds userMethods, and the loop below also orders by Count before
            // taking entries.
            this.SortMethods();

            int count = 0;
            foreach(var method in this.userMethods.OrderByDescending(m => m.Value.Count))
            {
                this.methodsForCustomInst.Add(method.Value);
                count++;
                // Stops after topMethodCount methods. A value of 0 or less never matches, so every
                // method is taken.
                if (count == topMethodCount)
                {
                    break;
                }
            }
        }
        #endregion

        #region UpdateCustomInstrumentConfig
        private void UpdateCustomInstrumentConfig(IConfigurationManager configManager)
        {
            try
            {
                AgentLogger.Instance.Log.Info("Updating Custom instrumentation config for thread profiling..");

                // An empty list returns before the file is read, so no write or recycle happens.
                if (this.methodsForCustomInst.Count == 0)
                {
                    AgentLogger.Instance.Log.Info("No auto detected methods to update for custom instrumentation..");
                    return;
                }

                AgentLogger.Instance.Log.Info("Reading custom instrumentation file..");
                // The file maps assembly name to class name to method name. A root or nested value
                // that is not a Hashtable makes a cast throw, which leaves methodsForCustomInst
                // intact for the next attempt.
                Hashtable customMethods = (Hashtable)(JSONFormatter.Instance.ReadObjectFromFile(AgentUtility.GetCIJsonFile()));

                // A null read result starts a fresh table.
                if (customMethods == null)
                {
                    customMethods = new Hashtable();
                }

                // Merging only adds entries. Existing assemblies, classes and methods are kept,
                // and a method already present is not added twice.
                foreach (MethodModel method in this.methodsForCustomInst)
                {
                    // check if assembly exists
                    if (customMethods.ContainsKey(method.AssemblyName))
                    {
                        Hashtable classTable = (Hashtable)(customMethods[method.AssemblyName]);

                        // check if class exists
                        if (classTable.ContainsKey(method.ClassName))
                        {
                            Hashtable methods = (Hashtable)(classTable[method.ClassName]);

                            // check if method exists
                            if (!methods.ContainsKey(method.Name))
                            {
                                // Each newly added method name stores the string "POCO" as its
                                // value.
                                methods.Add(method.Name, "POCO");
                            }
                        }
                        else
                        {
                            Hashtable methods = new Hashtable();
                            methods.Add(method.Name, "POCO");
                            classTable.Add(method.ClassName, methods);
                        }
                    }
                    else
                    {
                        Hashtable methods = new Hashtable();
                        Hashtable classTable = new Hashtable();

                        methods.Add(method.Name, "POCO");
                        classTable.Add(method.ClassName, methods);
                        customMethods.Add(method.AssemblyName, classTable);
                    }
                }

                AgentLogger.Instance.Log.InfoFormat("Writing into custom instrumentation file. Total Methods : {0}", this.methodsForCustomInst.Count);
                JSONFormatter.Instance.WriteToFile(AgentUtility.GetCIJsonFile(), customMethods);
                AgentLogger.Instance.Log.Info("Recycling all application pools.");
                // The file is written before the pools are recycled, and the list is cleared only
                // after both steps succeed.
                RecycleUtility.RecycleAllAppPools();
                this.methodsForCustomInst.Clear();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Debug("Ex at UpdateCustomInstrumentConfig: " + ex.ToString());
            }
        }
        #endregion

        #region SortMethods
        private void SortMethods()
        {
            try
            {
                List<MethodModel> methodsToSort = new List<MethodModel>();
                foreach(var method in this.userMethods.Values)
                {
                    methodsToSort.Add(method);
                }

                // sort it
                methodsToSort.Sort((MethodModel x, MethodModel y) => -1*(x.Count.CompareTo(y.Count)));

                // The map is cleared and refilled in descending Count order, and entries keep
                // their ToString keys.
                this.userMethods.Clear();

                foreach(MethodModel model in methodsToSort)
                {
                    this.userMethods.GetOrAdd(model.ToString(), model);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Debug("Ex at SortMethods: " + ex.ToString());
            }
        }
        #endregion
    }
}
