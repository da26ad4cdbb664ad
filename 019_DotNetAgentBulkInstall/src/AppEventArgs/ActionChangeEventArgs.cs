/*
 * Carries a BulkAction value with an event; the constructor stores it, and the property can be
 * reassigned afterwards.
 */
namespace DotNetAgent.BulkInstall.AppEventArgs
{
    using DotNetAgent.BulkInstall.Enums;
    using System;

    public class ActionChangeEventArgs : EventArgs
    {
        public ActionChangeEventArgs(BulkAction bulkAction)
        {
            BulkAction = bulkAction;
        }

        public BulkAction BulkAction { get; set; }
    }
}
