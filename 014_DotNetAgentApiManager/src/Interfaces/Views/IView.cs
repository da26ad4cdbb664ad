/*
 * Contract for a view that exposes only a settable DataContext object.
 */
using System.Windows;
using System.Windows.Interop;

namespace DotNetAgent.Api.Manager.Interfaces.Views
{
    public interface IView
    {
        object DataContext { get; set; }
    }
}
