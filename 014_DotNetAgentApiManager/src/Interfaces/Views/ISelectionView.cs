/*
 * Marker view contract for the selection panel; adds nothing beyond IView.
 */
namespace DotNetAgent.Api.Manager.Interfaces.Views
{
    public interface ISelectionView : IView
    {
    }
}
