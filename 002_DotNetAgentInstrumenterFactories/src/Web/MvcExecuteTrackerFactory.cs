/*
 * Invoke and finish hooks that append a fixed marker line to D:\log1.txt, the same file the
 * call-handler hooks write. All six InvokeTracker arguments are ignored, and the tracker returned
 * is null.
 */
namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class MvcExecuteTrackerFactory
    {
        public static object InvokeTracker(object thisObj, object methodName ,object componentName, object thisObj1, object methodName1 ,object componentName1)
        {
            try { System.IO.File.AppendAllText(@"D:\log1.txt", "MvcExecuteTrackerFactory InvokeTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }
            return null;
        }
        
        public static void FinishTracker(object trackerObj, object methodName)
        {
            try { System.IO.File.AppendAllText(@"D:\log1.txt", "MvcExecuteTrackerFactory FinishTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }
        }
    }
}
