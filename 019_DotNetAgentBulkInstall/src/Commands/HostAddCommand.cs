/*
 * Ignores the command parameter and asks the AppController singleton to publish an Add action
 * change.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;
using System;
using DotNetAgent.BulkInstall.Controllers;
using DotNetAgent.BulkInstall.Enums;
namespace DotNetAgent.BulkInstall.Commands
{
    public class HostAddCommand : BaseCommand
    {
        public override void Execute(Object parameter)
        {
            AppController.Instance.PublishActionChanged(BulkAction.Add);
        }
      
    }
}
