/*
 * Performance measurement kinds; cputime, value zero, is the only member.
 */
namespace DotNetAgent.BasicTypes
{
    public enum PerformanceTypeEnum
    {
        cputime = 0
    }
}
