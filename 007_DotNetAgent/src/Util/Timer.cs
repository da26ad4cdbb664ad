/*
 * Measures elapsed time from construction, because the Stopwatch starts when the field is
 * initialized. Disposing stops it, so a using block times its body, and Duration stays readable
 * afterwards.
 */
using System;
using System.Diagnostics;
using DotNetAgent.BasicTypes.Util;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Stopwatch based timer started on creation
    /// </summary>
    public class Timer : ITimer, IDisposable
    {
        public void Stop()
        {
            _timer.Stop();
        }

        public TimeSpan Duration
        {
            get { return _timer.Elapsed; }
        }

        public bool IsRunning
        {
            get { return _timer.IsRunning; }
        }

        void IDisposable.Dispose()
        {
            Stop();
        }

        private readonly Stopwatch _timer = Stopwatch.StartNew();
    }
}
