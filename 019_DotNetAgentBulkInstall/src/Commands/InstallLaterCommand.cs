/*
 * Saves the current host list as JSON at Utility.APMHostsPath so it can be installed later. It
 * writes only when the MachineViewModel parameter reports a changed collection, then clears that
 * flag, so a second run without edits writes nothing. Each host becomes an entry keyed by machine
 * name, and every entry is marked Incomplete. Errors are logged and not rethrown.
 */
namespace DotNetAgent.BulkInstall.Commands
{
    using DotNetAgent.BulkInstall.Enums;
    using DotNetAgent.BulkInstall.ViewModels;
    using WelreRel.DotNetAgent.Logging;
    using System;
    using System.Collections;
    using DotNetAgent.BulkInstall.Utils;

    public class InstallLaterCommand : BaseCommand
    {
        public override void Execute(object parameter)
        {
            try
            {
                if (parameter != null)
                {
                    MachineViewModel machines = parameter as MachineViewModel;
                    Hashtable installLaterHashTable = new Hashtable();
                    if (machines != null && machines.Machines != null && machines.IsCollectionChanged==true)
                    {
                        foreach (HostViewModel vm in machines.Machines)
                        {
                            Hashtable macHashtable = new Hashtable();
                            // Each entry holds the host's message, OS and task status under fixed
                            // lowercase keys.
                            macHashtable["errormsg"] = vm.Message;
                            macHashtable["os"] = vm.OS;
                            // The enum is stored as its integer value, so the JSON holds a number
                            // instead of a name.
                            macHashtable["installtaskstatus"] = (int)InstallTaskStatus.Incomplete;
                            // Hosts are keyed by MachineName, so if two hosts share a name, the
                            // later one replaces the earlier one.
                            installLaterHashTable[vm.MachineName] = macHashtable;
                        }
                        JSONAdaptor.JSONFormatter.Instance.WriteToFile(Utility.APMHostsPath, installLaterHashTable);
                        // The flag is reset only after the write returns; if WriteToFile throws,
                        // the flag stays set and the next run tries again.
                        machines.IsCollectionChanged = false;
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}",ex.ToString());
            }
        }
    }
}
