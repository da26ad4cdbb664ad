using AutoUpdate.Zip;
using System;
using System.ComponentModel;
using System.Net;

namespace AutoUpdate
{
    public abstract class UpdateApplicationController : IUpdateApplicationController
    {
        #region Events

        protected readonly IAutoUpdateView view;

        public static UpdateApplicationController CreateController(IAutoUpdateView view)
        {
            if (view != null && view.Config != null)
            {
                return new ZipUpdateApplicationController(view);
            }
            else
            {
                return null;
            }
        }

        protected string installFolder = string.Empty;

        public UpdateApplicationController(IAutoUpdateView view)
        {
            this.view = view;
        }

        public virtual void DownloadNewVersion()
        {
            if (!view.Config.IsValid())
                return;
            try
            {
                var wc = new WebClient();

                wc.DownloadProgressChanged += wc_DownloadProgressChanged;

                wc.DownloadFileCompleted += wc_DownloadFileCompleted;

                wc.DownloadFileAsync(new Uri(view.Config.Uri), view.Config.FileName);
            }
            catch (Exception e)
            {
                this.RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e));
            }
        }

        public abstract void UninstallAndInstall();
        
        public abstract int InstallNewVersion();

        protected virtual void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.RaiseDownloadProgressEvent(new UpdateApplicationEventArgs(string.Format("Download progress {0}% ", e.ProgressPercentage)));
        }

        protected virtual void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e.Error));
                return;
            }
            else
            {
                this.RaiseDownloadCompletedEvent(new UpdateApplicationEventArgs(string.Format("File {0} successfully downloaded from {1}", view.Config.FileName, view.Config.Uri)));
            }
        }

        public event EventHandler<UpdateApplicationEventArgs> DownloadProgress;
        public event EventHandler<UpdateApplicationEventArgs> DownloadSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> DownloadFailed;
        public event EventHandler<UpdateApplicationEventArgs> UpdateSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> UpdateFailed;
        public event EventHandler<UpdateApplicationEventArgs> RollbackSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> RollbackFailed;


        #endregion

        #region event triggers

        protected void RaiseDownloadProgressEvent(UpdateApplicationEventArgs e)
        {
            if (this.DownloadProgress != null)
            {
                DownloadProgress(this, e);
            }
        }

        protected void RaiseDownloadCompletedEvent(UpdateApplicationEventArgs e)
        {
            if (this.DownloadSuccess != null)
            {
                DownloadSuccess(this, e);
            }
        }

        protected void RaiseDownloadFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (this.DownloadFailed != null)
            {
                DownloadFailed(this, e);
            }
        }

        protected void RaiseUpdateSuccessEvent(UpdateApplicationEventArgs e)
        {
            if (UpdateSuccess != null)
            {
                UpdateSuccess(this, e);
            }
        }

        protected void RaiseRollBackSuccessEvent(UpdateApplicationEventArgs e)
        {
            if (RollbackSuccess != null)
            {
                RollbackSuccess(this, e);
            }
        }

        protected void RaiseUpdateFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (UpdateFailed != null)
            {
                UpdateFailed(this, e);
            }
        }

        protected void RaiseRollBackFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (RollbackFailed != null)
            {
                RollbackFailed(this, e);
            }
        }
        #endregion
    }
}
