/*
 * Span kinds for all-trace capture; ROOT is zero, so it is the enum's default value.
 */
namespace DotNetAgent.BasicTypes
{
    public enum AllTracesSpanType
    {
        ROOT = 0,

        EXT = 1,

        ROOT_EXT = 2,

        ALL = 3
    }
}
