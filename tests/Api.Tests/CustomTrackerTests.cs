/*
 * Checks that CustomTracker writes JSON start and stop lines through System.Diagnostics.Trace.
 * Each test runs its code under Capture, which sends Trace output into a string only while that
 * code runs, and then matches the expected lines in that string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DotNetAgent.Api;
using Xunit;

namespace Api.Tests
{
    public class CustomTrackerTests
    {
        /// <summary>
        /// Adds a listener that writes to an in-memory writer, runs the action and flushes. The
        /// listener is removed in finally, so a failing action does not leave it on the
        /// process-wide Trace.Listeners for later tests. An exception skips the flush and
        /// propagates.
        /// </summary>
        private static string Capture(Action action)
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                action();
                listener.Flush();
            }
            finally { Trace.Listeners.Remove(listener); }
            return writer.ToString();
        }

        /// <summary>
        /// Without inlining, SaveOrder stays its own method when the tracker is created in it, so
        /// SaveOrder remains the name the expected mn and jp fields carry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveOrder()
        {
            using (new CustomTracker(typeof(CustomTrackerTests))) { }
        }

        [Fact]
        public void TrackerWritesStartAndStopLinesNamingTheCallingMethod()
        {
            string text = Capture(SaveOrder);
            Assert.Contains("{\"ai\":\"start\",\"this\":\"Api.Tests.CustomTrackerTests\",\"cn\":\"CustomTrackerTests\",\"mn\":\"SaveOrder\"}", text);
            // The elapsed time changes from run to run, so the stop line is matched by a pattern
            // that accepts digits, dots or commas.
            Assert.Matches("\\{\"ai\":\"stop\",\"jp\":\"Api.Tests.CustomTrackerTests.CustomTrackerTests.SaveOrder\",\"et\":\"[0-9.,]+\"\\}", text);
        }

        [Fact]
        public void StopWithExceptionWritesStopErrorAndDisposeAddsNoSecondStop()
        {
            string text = Capture(() =>
            {
                // With a class and method name given, jp is built from them, giving
                // Api.Tests.CustomTrackerTests.Orders.Fail.
                using (var tracker = new CustomTracker(typeof(CustomTrackerTests), "Orders", "Fail"))
                {
                    tracker.StopTracker(new InvalidOperationException());
                }
            });
            Assert.Contains("\"ai\":\"stoperror\",\"jp\":\"Api.Tests.CustomTrackerTests.Orders.Fail\"", text);
            // The pattern "ai":"stop is a prefix of both stop and stoperror, so a single match
            // shows that Dispose wrote no stop line after StopTracker.
            Assert.Single(Regex.Matches(text, "\"ai\":\"stop"));
        }
    }
}
