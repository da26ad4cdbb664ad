/*
 * Hooks that only record that they fired. Each of the three InvokeTracker overloads appends the
 * same fixed line to D:\log.txt and returns null as its tracker. FinishTracker does nothing with
 * what it receives.
 */
namespace DotNetAgent.Instrumenter.Factories.Logger
{
    public class HandledExceptionTrackerFactory
    {
        public static object InvokeTracker(object thisObj, object methodName ,object context)
        {
            // Only IOException is swallowed. Other exceptions from the append, such as
            // UnauthorizedAccessException, still reach the caller.
            try { System.IO.File.AppendAllText(@"D:\log.txt", "HandledExceptionTrackerFactory InvokeTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }

            return null;
        }

        public static object InvokeTracker(object thisObj,object param, object methodName, object context)
        {
            try { System.IO.File.AppendAllText(@"D:\log.txt", "HandledExceptionTrackerFactory InvokeTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }

            return null;
        }

        /// <summary>
        /// The overloads differ only in how many arguments they take, so the caller's argument
        /// count picks one. This one ignores logEvent like all the rest.
        /// </summary>
        public static object InvokeTracker(object thisObj,object param1, object logEvent, object param3, object methodName, object context)
        {
            try { System.IO.File.AppendAllText(@"D:\log.txt", "HandledExceptionTrackerFactory InvokeTracker.." + System.Environment.NewLine); } catch (System.IO.IOException) { }

            return null;
        }


        public static void FinishTracker(object tracker, object methodName)
        {
            
        }
     
    }
}
