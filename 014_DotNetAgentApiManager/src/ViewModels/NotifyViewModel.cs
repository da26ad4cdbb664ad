/*
 * Base view model with a NotifyType that only derived classes can set or override.
 */
using DotNetAgent.Api.Manager;
using DotNetAgent.Api.Manager.Common;
using DotNetAgent.Api.Manager.Enums;

namespace DotNetAgent.Api.Manager.ViewModels
{
    public class NotifyViewModel:NotifyPropertyBase{
       public virtual NotifyType NotifyType { get; protected set; }
    }
}
