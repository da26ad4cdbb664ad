/*
 * Contract for the host that supplies the update config, triggers download and reinstall, and
 * receives completion and log events.
 */
using System;

namespace AutoUpdate
{
    public interface IAutoUpdateView
    {
        void DownloadNew();

        void UninstallAndInstall();

        AutoUpdateConfig Config {get;}

        event EventHandler UpdateCompleted;

        event EventHandler<LogEventArgs> LogEvent;
    }
}
