/*
 * Passes each updater operation to a fixed list of two updater services, the general update
 * service and then the IIS updater. Scheduling runs only for services that accept the incoming
 * data and config, and sets their parameters before scheduling. Rescheduling reads the current
 * updater config once, clears each willing service's old schedule and schedules it again. Status
 * calls use update info loaded from a file when a file path is registered for the service's exact
 * type, and otherwise fall back to the info object the caller passes in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;

namespace DotNetAgent.Updater.Services
{
    public class UpdaterServiceManager
    {
        /// <summary>
        /// Every method visits the services in the order of this list.
        /// </summary>
        List<IUpdaterService> updateServices = new List<IUpdaterService>();
        /// <summary>
        /// Keyed by exact runtime type: GetUpdateInfo looks up GetType(), so a subclass of
        /// IISUpdaterService would not match.
        /// </summary>
        Dictionary<Type, string> updateInfoHandlers = new Dictionary<Type, string>();

        public UpdaterServiceManager()
        {
            IUpdaterService service = new DotNetAgent.Updater.Services.UpdateService();
            updateServices.Add(service);
            IUpdaterService service1 = new DotNetAgent.Updater.Services.IISUpdaterService();
            updateServices.Add(service1);
            // Only the IIS updater has its own status info, read at each pass from the file it writes in the agent
            // folder; UpdateService uses whatever info the caller passes in.
            updateInfoHandlers.Add(typeof(IISUpdaterService), System.IO.Path.Combine(AgentUtility.GetDotNetAgentPath(), IISUpdaterService.UPDATER_INFO_FILE));
        }

        public void InitializeService(string configDir)
        {
            foreach (IUpdaterService updateService in updateServices)
                updateService.InitializeService(configDir);
        }

        public void InitializeService(IConfigurationManager configManager)
        {
            foreach (IUpdaterService updateService in updateServices)
                updateService.InitializeService(configManager);
        }

        /// <summary>
        /// Each service decides for itself through CanScheduleUpdate, and SetUpdateParameters runs
        /// first so the schedule is built from this data; a service that declines is skipped apart
        /// from the debug line.
        /// </summary>
        public void ScheduleUpdate(Hashtable data, IUpdaterConfig currentConfig, IConfigurationManager configManager)
        {
            foreach (IUpdaterService updateService in updateServices)
            {
                AgentLogger.Instance.Log.DebugFormat("Checking and installing update for {0}", updateService.ServiceDisplayName);
                if (updateService.CanScheduleUpdate(data, currentConfig))
                {
                    updateService.SetUpdateParameters(data);
                    updateService.ScheduleUpdate(configManager);
                }
            }
        }

        /// <summary>
        /// Does nothing when configManager is null; otherwise one config object is read and shared
        /// by all services.
        /// </summary>
        public void ReScheduleUpdate(string instanceId, IConfigurationManager configManager)
        {
            if (configManager == null) return;
            IUpdaterConfig currentConfig = configManager.GetCurrentConfig<IUpdaterConfig>();

            foreach (IUpdaterService updateService in updateServices)
            {
                if (updateService.CanChangeSchedule(currentConfig))
                {
                    // The old schedule is cleared before a new one is made; if CanDeleteSchedule
                    // refuses, nothing is cleared but ScheduleUpdate still runs.
                    DeleteSchedule(updateService, currentConfig);
                    updateService.ScheduleUpdate(configManager);
                }
            }
        }

        public void DeleteSchedule()
        {
            foreach (IUpdaterService updateService in updateServices)
            {
                updateService.DeleteSchedule();
            }
        }

        /// <summary>
        /// For UpdateService, auto update on deletes the schedule and auto update off resets it
        /// instead; any other service deletes its schedule whenever CanDeleteSchedule allows it.
        /// </summary>
        private void DeleteSchedule(IUpdaterService updater, IUpdaterConfig config)
        {
            if (updater.CanDeleteSchedule(config))
            {
                AgentLogger.Instance.Log.Info("Deleting old schedules");
                if (updater is UpdateService)
                {
                    if (config.EnableAutoUpdate)
                        updater.DeleteSchedule();
                    else
                        updater.Reset();
                }
                else
                {
                    updater.DeleteSchedule();
                }
            }
        }


        /// <summary>
        /// Only UpdateService is reset here; the IIS updater keeps its schedule.
        /// </summary>
        public void CancelUpdate()
        {
            foreach (IUpdaterService updateService in updateServices)
            {
                if(updateService is UpdateService)
                    updateService.Reset();
            }
        }

        /// <summary>
        /// Only services that report a scheduled update are touched, and their status is forced to
        /// MISSING_INFO before it is pushed.
        /// </summary>
        public void InitializeStatus(IUpdateInfo updateInfo)
        {
            foreach (IUpdaterService updateService in updateServices)
            {
                if (updateService.IsUpdateScheduled())
                {
                    AgentLogger.Instance.Log.Debug("Reinitializing status");
                    // For UpdateService this is the caller's object, so SetStatus changes it in
                    // place and the caller sees MISSING_INFO afterwards.
                    IUpdateInfo info = GetUpdateInfo(updateService) ?? updateInfo;
                    if (info != null)
                    {
                        info.SetStatus(DotNetAgent.BasicTypes.UpdateStatus.MISSING_INFO);
                        updateService.UpdateStatus(info);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike InitializeStatus, this pushes to every service whether or not an update is
        /// scheduled and keeps the status as it is; a service is skipped only when it has no file
        /// and updateInfo is null.
        /// </summary>
        public void UpdateStatus(IUpdateInfo updateInfo)
        {
            foreach (IUpdaterService updateService in updateServices)
            {
                IUpdateInfo info = GetUpdateInfo(updateService) ?? updateInfo;
                if (info != null)
                    updateService.UpdateStatus(info);
            }
        }

        public void SetInstanceId(string instanceId)
        {
            foreach (IUpdaterService updateService in updateServices)
                updateService.SetInstanceId(instanceId);
        }

        public void Reset()
        {
            foreach (IUpdaterService updateService in updateServices)
                updateService.Reset();
        }

        /// <summary>
        /// Returns null for a null service or an unregistered type; for a registered type it builds
        /// a new UpdateInfo from the file path on every call.
        /// </summary>
        private IUpdateInfo GetUpdateInfo(object updaterService)
        {
            IUpdateInfo updateInfo = null;
            if (updaterService != null)
            {
                Type type = updaterService.GetType();
                AgentLogger.Instance.Log.Debug("Updating status.. Searching for " + type);
                string updateInfoFile;
                if (updateInfoHandlers.TryGetValue(type, out updateInfoFile))
                    updateInfo = new UpdateInfo(updateInfoFile);
            }
            return updateInfo;
        }
    }
}
