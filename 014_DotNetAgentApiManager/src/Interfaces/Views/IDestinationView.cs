/*
 * Marker view contract for the saved-methods list; adds nothing beyond IView.
 */
namespace DotNetAgent.Api.Manager.Interfaces.Views
{
    public interface IDestinationView : IView
    {
    }
}
