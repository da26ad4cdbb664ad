/*
 * Gives the install list read-only access to one HostModel's machine name, OS and message, reading
 * the model on each get and raising no change notifications.
 */
namespace DotNetAgent.BulkInstall.ViewModels
{
    using DotNetAgent.BulkInstall.Models;

    /// <summary>
    /// One host of the install list.
    /// </summary>
    public class HostViewModel
    {
        private readonly HostModel hostModel;

        /// <summary>
        /// A null model is stored as it is, and every getter then throws NullReferenceException.
        /// </summary>
        public HostViewModel(HostModel hostModel)
        {
            this.hostModel = hostModel;
        }

        public string MachineName
        {
            get { return hostModel.MachineName; }
        }

        public string OS
        {
            get { return hostModel.OS; }
        }

        public string Message
        {
            get { return hostModel.Message; }
        }
    }
}
