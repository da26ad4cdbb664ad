/*
 * Marker view contract for the assembly tree; adds nothing beyond IView.
 */
namespace DotNetAgent.Api.Manager.Interfaces.Views
{
    public interface ISourceView : IView
    {
    }
}
