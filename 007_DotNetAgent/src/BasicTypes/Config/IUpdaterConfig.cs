/*
 * Auto update settings: an enable switch, a scheduled DateTime and DayOfWeek, and a map of custom
 * agent config values.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System;
    using System.Collections.Generic;

    public interface IUpdaterConfig : IConfig
    {
        bool EnableAutoUpdate { get; }

        DateTime ScheduledTime { get; }

        DayOfWeek ScheduledDayOfWeek { get; }

        Dictionary<string, object> CustomAgentConfigMap { get; }
    }
}
