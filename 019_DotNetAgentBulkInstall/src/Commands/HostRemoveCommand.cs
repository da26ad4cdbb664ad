/*
 * Ignores the command parameter and asks the AppController singleton to publish a Remove action
 * change.
 */
namespace DotNetAgent.BulkInstall.Commands
{
    using DotNetAgent.BulkInstall.Controllers;
    using DotNetAgent.BulkInstall.Enums;
    using System.Collections.Generic;

    public class HostRemoveCommand : BaseCommand
    {
        public override void Execute(object parameter)
        {
            AppController.Instance.PublishActionChanged(BulkAction.Remove);
        }
    }
}
