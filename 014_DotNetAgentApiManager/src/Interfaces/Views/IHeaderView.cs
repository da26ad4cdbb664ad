/*
 * Marker view contract for the header; adds nothing beyond IView.
 */
namespace DotNetAgent.Api.Manager.Interfaces.Views
{
    public interface IHeaderView : IView
    {
    }
}
