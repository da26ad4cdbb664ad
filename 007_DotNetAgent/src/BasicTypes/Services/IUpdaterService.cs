/*
 * Schedules agent updates. It initializes from a config directory or a configuration manager, and
 * checks against update data and the current updater config whether a schedule may be created,
 * changed or deleted. It also records the version, instance id and status.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Services
{
    public interface IUpdaterService
    {
        String ServiceDisplayName { get; }

        void InitializeService(String configDir);

        void InitializeService(IConfigurationManager configManager);

        bool CanScheduleUpdate(Hashtable data, IUpdaterConfig currentConfig);

        /// <summary>
        /// Marked Obsolete, so every call to it is flagged at build time; use the overload that
        /// takes a configuration manager.
        /// </summary>
        [Obsolete("Use the api with config manager as parameter. This api will be removed in future.")]
        void ScheduleUpdate();

        void ScheduleUpdate(IConfigurationManager configManager);

        bool CanChangeSchedule(IUpdaterConfig currentConfig);

        bool CanDeleteSchedule(IUpdaterConfig currentConfig);

        void DeleteSchedule();

        void SetUpdateVersion(String version);

        void SetInstanceId(string instanceId);

        void UpdateStatus(IUpdateInfo updateInfo);

        bool IsUpdateScheduled();

        void Reset();

        string GetUpdateVersion(Hashtable data);
        void SetUpdateParameters(Hashtable data);
    }
}
