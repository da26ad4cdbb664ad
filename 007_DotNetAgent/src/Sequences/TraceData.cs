namespace DotNetAgent.Sequences
{
    using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Sequences;

    /// <summary>
    /// This class is for general "trace" data, used to compare with newer data to assess duplicate trace report
    /// </summary>
    public class TraceData : ITraceData
    {
        public double Duration { get; private set; }
        public long ExceptionCount { get; private set; }
        public StackTraceTypes TraceReason { get; private set; }

        /// <summary>
        /// This is the constructor for the "TraceData"
        /// </summary>
        public TraceData(StackTraceTypes traceReason, double duration, long exceptionCount)
        {
            Duration = duration;
            ExceptionCount = exceptionCount;
            TraceReason = traceReason;
        }

        /// <summary>
        /// This check is to identify whether the trace has already reported after qualifying the filters
        /// </summary>
        public bool CanDrop(StackTraceTypes newTraceReason, double newDuration, long newExceptionCount)
        {
            // Dropping is the default, so a failure inside the check drops the trace.
            bool bCanDrop = true;
            try
            {
                // A trace is kept only when it is slower, or when it has more handled exceptions
                // and its reason includes HandledException.
                if (IsDurationExceeds(newDuration) || IsExceptionCountExceeds(newTraceReason, newExceptionCount))
                    bCanDrop = false;

                // A kept trace replaces the cached baseline, so later traces must beat the new
                // maximum to be reported.
                if (!bCanDrop)
                {
                    Duration = newDuration;
                    ExceptionCount = newExceptionCount;
                    TraceReason = newTraceReason;
                }
            }
            catch { }
            return bCanDrop;
        }

        /// <summary>
        /// check whether the new trace duration is higher than the existing trace
        /// </summary>
        private bool IsDurationExceeds(double newDuration)
        {
            return newDuration > Duration;
        }

        /// <summary>
        /// check whether the new trace exception count is higher than the existing trace
        /// </summary>
        private bool IsExceptionCountExceeds(StackTraceTypes newTraceReason, long newExceptionCount)
        {
            bool bExceeds = false;
            // The count is compared only when the new reason has the HandledException flag,
            // checked bitwise so combined reasons still match.
            if ((newTraceReason & StackTraceTypes.HandledException) == StackTraceTypes.HandledException)
            {
                if (newExceptionCount > ExceptionCount)
                {
                    bExceeds = true;
                }
            }
            return bExceeds;
        }
    }
}
