// Test-only stand-in for the WPF assembly PresentationCore, which Mono lacks: the one type that
// HealthMonitor's models use outside the windows. Copied beside the tests, never shipped.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
