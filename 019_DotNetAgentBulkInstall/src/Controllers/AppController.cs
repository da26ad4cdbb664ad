/*
 * Singleton event relay: commands call the Publish methods, and subscribers receive either the
 * chosen bulk action or a network-loaded signal.
 */
namespace DotNetAgent.BulkInstall.Controllers
{
    using DotNetAgent.BulkInstall.AppEventArgs;
    using DotNetAgent.BulkInstall.Enums;
    using System;

    /// <summary>
    /// Passes the commands' requests on to whoever subscribed (the host lists).
    /// </summary>
    public class AppController
    {
        private static readonly AppController instance = new AppController();

        public static AppController Instance
        {
            get { return instance; }
        }

        public event EventHandler<ActionChangeEventArgs> ActionChanged;

        public event EventHandler NetworkLoaded;

        public void PublishActionChanged(BulkAction bulkAction)
        {
            // Skips raising when there are no subscribers; invoking a null delegate would throw
            // NullReferenceException.
            if (ActionChanged != null)
            {
                ActionChanged(this, new ActionChangeEventArgs(bulkAction));
            }
        }

        public void PublishNetworkLoaded()
        {
            if (NetworkLoaded != null)
            {
                NetworkLoaded(this, EventArgs.Empty);
            }
        }
    }
}
