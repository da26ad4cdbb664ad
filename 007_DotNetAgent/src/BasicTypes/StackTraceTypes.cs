/*
 * Bit flags for stack trace kinds; CPUThreshold through HandledException each take one bit, so
 * values combine with |.
 */
namespace DotNetAgent.BasicTypes
{
    using System;

    [Flags]
    public enum StackTraceTypes
    {
        None = 0,

        CPUThreshold = 1 << 0,

        ExtThreshold = 1 << 1,

        SQLThreshold = 1 << 2,

        RTThreshold = 1 << 3,

        HandledException = 1 << 4,

        /// <summary>
        /// Combines two bits, 2 | 16 = 18, so HasFlag(SyntheticKey) is true only when both
        /// ExtThreshold and HandledException are set.
        /// </summary>
        SyntheticKey = ExtThreshold | HandledException
    }
}
