/*
 * Remembers the duration, handled-exception count and reason of the worst trace kept for one
 * transaction key, and decides whether a later trace with the same key adds anything new.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.Transactions
{
    public class TraceData : ITraceData
    {
        public double Duration { get; private set; }
        public long ExceptionCount { get; private set; }
        public StackTraceTypes TraceReason { get; private set; }

        public TraceData(StackTraceTypes traceReason, double duration, long exceptionCount)
        {
            Duration = duration;
            ExceptionCount = exceptionCount;
            this.TraceReason = traceReason;
        }

        /// <summary>
        /// Returns true, meaning the trace may be dropped, unless it is longer or, when it carries
        /// the HandledException flag, has more exceptions; then the stored values are replaced and
        /// false is returned. Example: with 200 ms stored, a 150 ms trace gives true, while a 250
        /// ms trace gives false and 250 becomes the new mark.
        /// </summary>
        public bool CanDrop(StackTraceTypes newTraceReason, double newDuration, long newExceptionCount)
        {
            bool isProcessingRequired = true;

            try
            {
                if (IsDurationExceeds(newDuration) || IsExceptionCountExceeds(newTraceReason, newExceptionCount))
                {
                    isProcessingRequired = false;
                }

                if (!isProcessingRequired)
                {
                    Duration = newDuration;
                    ExceptionCount = newExceptionCount;
                    TraceReason = newTraceReason;
                }
            }
            catch { }
            return isProcessingRequired;
        }

        private bool IsDurationExceeds(double newDuration)
        {
            return newDuration > Duration;
        }

        private bool IsExceptionCountExceeds(StackTraceTypes newTraceReason, long newExceptionCount)
        {
            bool isIncreased = false;
            if ((newTraceReason & StackTraceTypes.HandledException) == StackTraceTypes.HandledException)
            {
                if (newExceptionCount > ExceptionCount)
                {
                    isIncreased = true;
                }
            }
            return isIncreased;
        }

    }
}
