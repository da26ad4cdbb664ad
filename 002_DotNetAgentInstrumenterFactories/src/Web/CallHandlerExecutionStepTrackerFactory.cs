namespace DotNetAgent.Instrumenter.Factories.Web
{
    /// <summary>
    /// Hook entry points that only append a fixed line to D:\log1.txt; each call opens and closes
    /// the file, and any IO failure propagates to the caller.
    /// </summary>
    public class CallHandlerExecutionStepTrackerFactory
    {
        public static object InvokeTracker(object thisObj, object methodName ,object componentName)
        {
            System.IO.File.AppendAllText(@"D:\log1.txt", "CallHandlerExecutionStepTrackerFactory InvokeTracker.." + System.Environment.NewLine);
            // Always null, so FinishTracker receives a null trackerObj.
            return null;
        }
        
        public static void FinishTracker(object trackerObj, object methodName)
        {
            System.IO.File.AppendAllText(@"D:\log1.txt", "CallHandlerExecutionStepTrackerFactory FinishTracker.." + System.Environment.NewLine);
        }
    }
}
