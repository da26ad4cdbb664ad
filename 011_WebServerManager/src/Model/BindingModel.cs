/*
 * Plain, mutable holder for one site binding, filled through the constructor and exposed as
 * IBinding.
 */
using System.ServiceProcess;
using Microsoft.Web.Administration;
using WebServerManager.EventArgs;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    public class BindingModel : IBinding
    {
        public string Protocol
        {
            get;
            set;
        }

        public string HostName
        {
            get;
            set;
        }

        public int Port
        {
            get;
            set;
        }

        public string IPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as given. It is not rebuilt from Protocol, HostName, IPAddress or Port, so
        /// changing those leaves it as it was.
        /// </summary>
        public string BindingInfo
        {
            get;
            set;
        }

        /// <summary>
        /// The type argument becomes Protocol and hostIp becomes IPAddress.
        /// </summary>
        public BindingModel(string type, string hostName, int port, string hostIp, string bindingInfo)
        {
            this.Protocol = type;
            this.HostName = hostName;
            this.Port = port;
            this.IPAddress = hostIp;
            this.BindingInfo = bindingInfo;
        }

    }
}
