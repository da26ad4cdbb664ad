/*
 * Event data holding its own copy of a list of assembly models.
 */
using DotNetAgent.CecilInstrumentation.Models;
using System.Collections.Generic;
using System;
namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class MoveEventArgs : EventArgs
    {
        private List<AssemblyModel> _assemblyModels = new List<AssemblyModel>();

        public MoveEventArgs(List<AssemblyModel> assemblyModels)
        {
            // The elements are copied, so later edits to the caller's list don't reach this event;
            // a null list makes AddRange throw.
            _assemblyModels.AddRange(assemblyModels);
        }
        
        
        public List<AssemblyModel> AssemblyModels
        {
            get
            {
                return _assemblyModels;
            }
        }
    }
}
