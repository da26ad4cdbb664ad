/*
 * Measures this process's CPU usage and turns high load into multipliers for request sampling
 * intervals. GetCPUPercentage compares the process's total processor time with the wall-clock time
 * since its previous call and keeps that previous sample in fields, so each reading covers the
 * span between two calls. The constructor records the first sample, and GetConfigMultiplierMap
 * takes a new reading at most once every five minutes, returning a map only when load is high.
 */
using DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Diagnostics;
using DotNetAgent.BasicTypes.Services;

namespace DotNetAgent.Services
{
    public class PerformanceMonitorService : IPerformanceMonitorService
    {

        #region Private Fields

        private const int INTERVAL_IN_MINS = 5; //minutes
        /// <summary>
        /// DateTime.MinValue means no baseline sample has been taken yet.
        /// </summary>
        private System.DateTime lastTime = DateTime.MinValue;
        private TimeSpan lastTotalProcessorTime = TimeSpan.MinValue;
        private System.DateTime curTime = DateTime.MinValue;
        private TimeSpan curTotalProcessorTime = TimeSpan.MinValue;

        private DateTime lastCheckTime = DateTime.MinValue;

        #endregion

        #region .ctor
        public PerformanceMonitorService(IAgent agent)
        {
            agent.AddService(this);
            // Starting the clock at construction puts the first real check at least five minutes
            // later.
            this.lastCheckTime = System.DateTime.Now; //if there is any delay while starting the agent
            // Records the baseline sample; this first call returns 0 and the result is discarded.
            GetCPUPercentage();
        }

        #endregion

        #region IPerformanceMonitorService Members

        /// <summary>
        /// Returns null unless five minutes have passed since the last check and usage is at least
        /// 70%. Bands: 70 to under 80 gives 2, 80 to under 90 gives 3, and 90 and above gives 4,
        /// set on both transaction.tracking.request.interval and
        /// bgtransaction.tracking.request.interval; for example 85% gives 3 for both keys. An
        /// exception also gives null.
        /// </summary>
        public Hashtable GetConfigMultiplierMap()
        {
            Hashtable configsMultiplierMap = null;
            try
            {
                if (this.lastCheckTime.AddMinutes(INTERVAL_IN_MINS) < DateTime.Now)
                {
                    var newConfigMultiplierValue = 1;
                    var percentage = GetCPUPercentage();

                    if (percentage >= 70d && percentage < 80d)
                    {
                        newConfigMultiplierValue = 2;
                    }
                    else if (percentage >= 80d && percentage < 90d)
                    {
                        newConfigMultiplierValue = 3;
                    }
                    else if (percentage >= 90d)
                    {
                        newConfigMultiplierValue = 4;
                    }

                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("Current CPU usage is {0}%", percentage);

                    if (newConfigMultiplierValue != 1)
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat("CPU usage is {0}%; Sampling factor multiplied by {1}.", percentage, newConfigMultiplierValue);

                        configsMultiplierMap = new Hashtable();
                        configsMultiplierMap["transaction.tracking.request.interval"] = newConfigMultiplierValue;
                        configsMultiplierMap["bgtransaction.tracking.request.interval"] = newConfigMultiplierValue;
                    }

                    // Updated only after a completed check, so an exception before this line lets
                    // the next call check again at once.
                    this.lastCheckTime = System.DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return configsMultiplierMap;
        }

        public void Start(object param)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("PerformanceMonitorService started");
        }

        private double GetCPUPercentage()
        {
            //this function iwill return the cpuusage of the application 
            double cpuPercentage = 0d;
            var process = Process.GetCurrentProcess();

            if (this.lastTime == DateTime.MinValue)
            {
                this.lastTime = System.DateTime.Now;
                this.lastTotalProcessorTime = process.TotalProcessorTime;
            }
            else
            {
                this.curTime = System.DateTime.Now;
                this.curTotalProcessorTime = process.TotalProcessorTime;

                // CPU time used, divided by elapsed wall time, divided by core count: 2000 ms of
                // CPU over 10000 ms on 4 cores gives 0.05, which becomes 5% below.
                cpuPercentage = (curTotalProcessorTime.TotalMilliseconds - lastTotalProcessorTime.TotalMilliseconds) / curTime.Subtract(lastTime).TotalMilliseconds / Convert.ToDouble(System.Environment.ProcessorCount);

                // The current sample becomes the baseline for the next call.
                this.lastTime = curTime;
                this.lastTotalProcessorTime = curTotalProcessorTime;
                cpuPercentage = cpuPercentage * 100;
            }
            return cpuPercentage;
        }

        public void Stop(object param)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("PerformanceMonitorService stopped");
        }

        #endregion
    }
}
