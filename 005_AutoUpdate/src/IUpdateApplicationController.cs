/*
 * Contract for update controllers. The two commands, download and uninstall-then-install, report
 * their outcome only through events: paired success and failure events for download, update and
 * rollback, plus download progress.
 */
using System;

namespace AutoUpdate
{
    public interface IUpdateApplicationController
    {
        event EventHandler<UpdateApplicationEventArgs> DownloadProgress;
        event EventHandler<UpdateApplicationEventArgs> DownloadSuccess;
        event EventHandler<UpdateApplicationErrorEventArgs> DownloadFailed;
        event EventHandler<UpdateApplicationEventArgs> UpdateSuccess;
        event EventHandler<UpdateApplicationErrorEventArgs> UpdateFailed;
        event EventHandler<UpdateApplicationEventArgs> RollbackSuccess;
        event EventHandler<UpdateApplicationErrorEventArgs> RollbackFailed;

        void DownloadNewVersion();
        void UninstallAndInstall();
    }
}
