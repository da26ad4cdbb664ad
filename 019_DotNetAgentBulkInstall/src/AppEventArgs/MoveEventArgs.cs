/*
 * Carries a list of HostModel items with an event, in a list that this object owns.
 */
namespace DotNetAgent.BulkInstall.AppEventArgs
{
    using DotNetAgent.BulkInstall.Models;
    using System;
    using System.Collections.Generic;

    public class MoveEventArgs:EventArgs
    {
        List<HostModel> hostModels = new List<HostModel>();
        public MoveEventArgs(List<HostModel> hostModels)
        {
            // AddRange copies the entries, so adding to or removing from the caller's list later
            // does not change this one, though the HostModel objects themselves are shared; a null
            // argument throws.
            this.hostModels.AddRange(hostModels);
        }
        public List<HostModel> HostModels { get { return hostModels; } }
    }
}
