/*
 * Ignores the command parameter and asks the AppController singleton to publish a network-loaded
 * notification.
 */
using DotNetAgent.BulkInstall.Controllers;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using System;

namespace DotNetAgent.BulkInstall.Commands
{
    public class RefreshCommand:BaseCommand
    {
        public override void Execute(Object parameter)
        {
            AppController.Instance.PublishNetworkLoaded();
            
        }
    }
}
