namespace DotNetAgent.Instrumenter.Factories.Web
{
    /// <summary>
    /// Hook entry points that only append a fixed line to D:\log1.txt; each call opens and closes
    /// the file, and IO failures are ignored so the caller is not affected.
    /// </summary>
    public class CallHandlerExecutionStepTrackerFactory
    {
        public static object InvokeTracker(object thisObj, object methodName ,object componentName)
        {
            try { System.IO.File.AppendAllText(@"D:\log1.txt", "CallHandlerExecutionStepTrackerFactory InvokeTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }
            // Always null, so FinishTracker receives a null trackerObj.
            return null;
        }
        
        public static void FinishTracker(object trackerObj, object methodName)
        {
            try { System.IO.File.AppendAllText(@"D:\log1.txt", "CallHandlerExecutionStepTrackerFactory FinishTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }
        }
    }
}
