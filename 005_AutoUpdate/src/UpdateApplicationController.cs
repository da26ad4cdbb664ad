/*
 * Base update controller that downloads the new package with WebClient and turns the outcome into
 * events, leaving installation to subclasses. CreateController picks the subclass from the config
 * type the view supplies. Progress and completion arrive asynchronously through the WebClient
 * callbacks, which raise DownloadProgress, DownloadSuccess or DownloadFailed. Subclasses report
 * installation and rollback through the protected Raise helpers.
 */
using AutoUpdate.Msi;
using AutoUpdate.Zip;
using System;
using System.ComponentModel;
using System.Net;

namespace AutoUpdate
{
    public abstract class UpdateApplicationController : IUpdateApplicationController
    {
        #region Events

        /// <summary>
        /// Source of the config that is read on every download and completion message.
        /// </summary>
        protected readonly IAutoUpdateView view;

        public static UpdateApplicationController CreateController(IAutoUpdateView view)
        {
            // The MSI test must come first, because an MsiAutoUpdateConfig is also an
            // AutoUpdateConfig and would otherwise get the zip controller. A null view or config
            // yields null rather than an exception.
            if (view != null && view.Config is MsiAutoUpdateConfig)
            {
                return new MsiUpdateApplicationController(view);
            }
            else if (view != null && view.Config != null)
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
            // An invalid config returns silently: no event is raised, so listeners waiting on
            // DownloadSuccess or DownloadFailed hear nothing.
            if (!view.Config.IsValid())
                return;
            try
            {
                var wc = new WebClient();
                if (!string.IsNullOrEmpty(view.Config.ProxyConfig))
                    wc.Proxy = GetProxy(view.Config.ProxyConfig);

                wc.DownloadProgressChanged += wc_DownloadProgressChanged;

                wc.DownloadFileCompleted += wc_DownloadFileCompleted;

                // Starts the download and returns at once, and the outcome arrives in
                // wc_DownloadFileCompleted. Synchronous errors, such as a malformed Uri, are
                // caught below and reported as DownloadFailed.
                wc.DownloadFileAsync(new Uri(view.Config.Uri), view.Config.FileName);
            }
            catch (Exception e)
            {
                this.RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e));
            }
        }

        // proxyConfig is "user:password@host:port"; user and password may be empty.
        private static IWebProxy GetProxy(string proxyConfig)
        {
            int at = proxyConfig.LastIndexOf('@');
            var proxy = new WebProxy("http://" + proxyConfig.Substring(at + 1));
            // A split limit of 2 keeps any further ':' inside the password.
            string[] credentials = at > 0 ? proxyConfig.Substring(0, at).Split(new[] { ':' }, 2) : new string[0];
            // An empty user name means no credentials are set, even if a password is given.
            if (credentials.Length == 2 && credentials[0].Length > 0)
                proxy.Credentials = new NetworkCredential(credentials[0], credentials[1]);
            return proxy;
        }

        public abstract void UninstallAndInstall();
        
        public abstract int InstallNewVersion();

        protected virtual void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.RaiseDownloadProgressEvent(new UpdateApplicationEventArgs(string.Format("Download progress {0}% ", e.ProgressPercentage)));
        }

        protected virtual void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A download error reported by WebClient in e.Error becomes DownloadFailed; otherwise
            // DownloadSuccess names the file and its source.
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
            // Each raiser checks for null because an event with no subscribers has no delegate to
            // call.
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
