// Stand-in for the Windows Installer COM type library (namespace WindowsInstaller): only the members
// that 020_HealthMonitor's MSI test case calls. Like a type library it holds interfaces only; the
// object itself comes from the "WindowsInstaller.Installer" ProgID, which only Windows registers.
// Indexed COM properties are modelled as properties that return an indexer.
namespace WindowsInstaller
{
    public interface Installer
    {
        /// <summary>Product codes installed under an upgrade code.</summary>
        Index<StringList> RelatedProducts { get; }

        /// <summary>A property (e.g. "VersionString") of an installed product.</summary>
        ProductInfoIndex ProductInfo { get; }

        /// <summary>Install state of a product code.</summary>
        Index<MsiInstallState> ProductState { get; }
    }

    public interface Index<T>
    {
        T this[string key] { get; }
    }

    public interface ProductInfoIndex
    {
        string this[string product, string attribute] { get; }
    }

    public interface StringList
    {
        int Count { get; }

        string this[int index] { get; }
    }

    /// <summary>Install state; callers treat values above 3 as installed.</summary>
    public enum MsiInstallState
    {
        Unknown = -1,
        Absent = 2,
        Local = 3,
        Source = 4,
        Default = 5
    }
}
