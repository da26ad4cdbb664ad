/*
 * Two values telling whether assembly models were added or removed, carried by
 * SelectionChangeEventArgs.
 */
namespace DotNetAgent.Api.Manager.Enums
{
    public enum ApiAction
    { 
        Add,
        
        Remove
    }
}
