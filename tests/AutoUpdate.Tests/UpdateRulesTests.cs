/*
 * Tests which update announcement each updater service accepts, how an announcement turns on the
 * auto-update schedule, and how UpdateInfo saves its state to a file and reads it back. Every
 * config and info file gets a fresh GUID-named temp path, so the tests share no state.
 */
using System;
using System.Collections;
using System.IO;
using DotNetAgent.Config;
using DotNetAgent.Updater.Services;
using Xunit;

namespace AutoUpdate.Tests
{
    public class UpdateRulesTests
    {
        [Fact]
        public void EachUpdaterTakesOnlyItsOwnAnnouncement()
        {
            // Nothing exists at the GUID-named path, so the config starts from its defaults, where
            // auto-update is off.
            var config = new DotNetAgentUpdaterConfig(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".conf"));
            var agent = new Hashtable { { "agent_update_available", "7.4.0" }, { "agent.download.path", "a.msi" }, { "agent.checksum", "00" } };
            var noChecksum = new Hashtable { { "agent_update_available", "7.4.0" }, { "agent.download.path", "a.msi" } };
            var iis = new Hashtable { { "iis.download.path", "iis.msi" }, { "iis.checksum", "00" } };

            Assert.True(new UpdateService().CanScheduleUpdate(agent, config));
            // A missing agent.checksum alone makes UpdateService refuse, even with a version and a
            // download path.
            Assert.False(new UpdateService().CanScheduleUpdate(noChecksum, config));
            Assert.False(new UpdateService().CanScheduleUpdate(iis, config));
            Assert.True(new IISUpdaterService().CanScheduleUpdate(iis, config));
            Assert.False(new IISUpdaterService().CanScheduleUpdate(agent, config));
            // An iis.download.path that is empty, with no checksum, is refused as well.
            Assert.False(new IISUpdaterService().CanScheduleUpdate(new Hashtable { { "iis.download.path", "" } }, config));
        }

        [Fact]
        public void AnnouncedWeekdayTurnsAutoUpdateOn()
        {
            var config = new DotNetAgentUpdaterConfig(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".conf"));
            Assert.False(config.EnableAutoUpdate);

            // The announced day and time both go into the config. ScheduledTime is a DateTime, so
            // only its TimeOfDay is compared.
            config.UpdateConfiguration(new Hashtable { { "agent_update_available", "7.4.0" }, { "scheduleddayofweek", "Tuesday" }, { "scheduledtime", "03:00" } });

            Assert.True(config.EnableAutoUpdate);
            Assert.Equal(DayOfWeek.Tuesday, config.ScheduledDayOfWeek);
            Assert.Equal(new TimeSpan(3, 0, 0), config.ScheduledTime.TimeOfDay);
        }

        [Fact]
        public void UpdateInfoFileKeepsTheUpdateState()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".info");
            // The info file does not exist yet, so the defaults show: version 7.3 and status 0.
            var missing = new UpdateInfo(file);
            Assert.Equal("7.3", missing.UpdateVersion);
            Assert.Equal(0, missing.UpdateStatus);

            missing.SetVersion("7.4.0");
            missing.SetStatus(UpdateService.UPDATE_SCHEDULED);
            missing.SetSchedule("2026/12/18 23:00");
            // The message holds quotes and an equals sign, so saving and reloading must keep such
            // characters intact.
            missing.SetExceptionInfo("failed: \"x\" = 1");
            missing.Save();

            var read = new UpdateInfo(file);
            // The file is deleted right after the read and before the asserts, so a failing assert
            // does not leave it in the temp folder.
            File.Delete(file);
            Assert.Equal("7.4.0", read.UpdateVersion);
            Assert.Equal(UpdateService.UPDATE_SCHEDULED, read.UpdateStatus);
            // The schedule string in yyyy/MM/dd HH:mm form is read back as a DateTime.
            Assert.Equal(new DateTime(2026, 12, 18, 23, 0, 0), read.ScheduledTime);
            Assert.Equal("failed: \"x\" = 1", read.ExceptionInfo);
        }
    }
}
