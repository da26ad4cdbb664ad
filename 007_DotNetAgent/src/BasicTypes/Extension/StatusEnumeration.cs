/*
 * Status values reported by the extension; transitioning is zero and thus the default.
 */
namespace DotNetAgent.BasicTypes.Extension
{
    public enum StatusEnumeration
    {
        transitioning = 0,

        error = 1,

        success = 2,

        warning = 3
    }
}
