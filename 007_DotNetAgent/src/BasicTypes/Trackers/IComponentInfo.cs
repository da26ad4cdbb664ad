/*
 * Names a component and flags whether it is external.
 */
using System;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface IComponentInfo
    {
        String ComponentName{ get;}

        bool IsExternal{ get;}
        
    } 
}
