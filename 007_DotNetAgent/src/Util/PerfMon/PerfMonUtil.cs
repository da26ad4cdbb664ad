/*
 * Keeps the agent's own counters. Each public increment funnels into one private method. That
 * method returns early unless debug mode is on and counting has not been marked unavailable. It
 * then goes through EnsureCategory, which creates the category with every listed counter once. The
 * counter is cached per name and instance and incremented. Any exception along that path turns
 * counting off for good. ResetAllCounters zeroes only the counters cached so far.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.PerfMon
{
    /// <summary>
    /// The agent's own performance counters (category "DotNetAgent", one instance per application),
    /// counting transactions through each stage. They count only in protected debug mode
    /// (SetDebugMode). The category is created on first use if missing; where that is not allowed
    /// (no rights, or a runtime without custom counters) counting is switched off and logged once.
    /// </summary>
    public static class PerfMonUtil
    {
        private const string CATEGORY = "DotNetAgent";

        /// <summary>
        /// Used only when this class creates the category; an existing category keeps whatever
        /// counters it already has.
        /// </summary>
        private static readonly string[] CounterNames =
        {
            "0-Total Transactions", "1-Sequence Started", "2-Sequence Dropped", "3-Sequence Finished",
            "3.1-Sequence Enqueued", "3.2-Sequence Dequeued", "3.3-Sequence Cleared", "4-Track Metric Queue",
            "5-Total Web Transactions", "6-Total Bg Transactions", "9-Total Web transactions dispatched",
            "14-Exporter Data Sent", "15-Exporter Transaction Cleared"
        };

        /// <summary>
        /// Keyed by counter name and instance, e.g. "1-Sequence Started|myapp", each entry a
        /// writable counter.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PerformanceCounter> counters =
            new ConcurrentDictionary<string, PerformanceCounter>();
        private static readonly object categoryLock = new object();
        private static volatile bool debugMode;
        /// <summary>
        /// Read without a lock on every increment; set only in the catch below and never cleared
        /// here, so one failure stops counting for the process.
        /// </summary>
        private static volatile bool unavailable;
        /// <summary>
        /// Guarded by categoryLock.
        /// </summary>
        private static bool categoryChecked;

        public static void SetDebugMode(bool enabled)
        {
            debugMode = enabled;
        }

        public static void IncrementCounter(string counterName)
        {
            IncrementCounterBy(counterName, 1, null);
        }

        public static void IncrementCounter(string counterName, string appName)
        {
            IncrementCounterBy(counterName, 1, appName);
        }

        public static void IncrementCounterBy(string counterName, long value)
        {
            IncrementCounterBy(counterName, value, null);
        }

        /// <summary>
        /// Ignores debug mode; a failing counter is logged and skipped without marking counting
        /// unavailable.
        /// </summary>
        public static void ResetAllCounters()
        {
            foreach (PerformanceCounter counter in counters.Values)
            {
                try
                {
                    counter.RawValue = 0;
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.DebugFormat("Perf counter {0} not reset. {1}", counter.CounterName, e.Message);
                }
            }
        }

        private static void IncrementCounterBy(string counterName, long value, string appName)
        {
            if (!debugMode || unavailable || string.IsNullOrEmpty(counterName))
                return;
            try
            {
                if (!EnsureCategory())
                    return;
                // Without an app name the process name is the counter instance.
                string instance = string.IsNullOrEmpty(appName) ? Process.GetCurrentProcess().ProcessName : appName;
                PerformanceCounter counter = counters.GetOrAdd(counterName + "|" + instance,
                    key => new PerformanceCounter(CATEGORY, counterName, instance, false));
                counter.IncrementBy(value);
            }
            catch (Exception e)
            {
                // Category creation, counter construction and increment all land here.
                unavailable = true;
                AgentLogger.Instance.Log.InfoFormat("Perf counters are not available, counting stopped. {0}", e.Message);
            }
        }

        private static bool EnsureCategory()
        {
            lock (categoryLock)
            {
                if (!categoryChecked)
                {
                    // Set before the existence check, so check and create are tried once even when
                    // Create throws; that throw reaches the caller's catch.
                    categoryChecked = true;
                    if (!PerformanceCounterCategory.Exists(CATEGORY))
                    {
                        CounterCreationDataCollection data = new CounterCreationDataCollection();
                        foreach (string name in CounterNames)
                            data.Add(new CounterCreationData(name, name, PerformanceCounterType.NumberOfItems64));
                        PerformanceCounterCategory.Create(CATEGORY, "DotNetAgent transaction counters",
                            PerformanceCounterCategoryType.MultiInstance, data);
                    }
                }
            }
            // True on every path that does not throw; failure is signalled only by an exception.
            return true;
        }
    }
}
