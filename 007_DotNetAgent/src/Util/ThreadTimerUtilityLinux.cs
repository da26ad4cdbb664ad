using System;
using System.Runtime.InteropServices;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util
{
	/// <summary>
	/// Linux thread time profiling class
	/// </summary>
	public class ThreadTimerUtilityLinux
	{
		[DllImport("libpthread.so.0", EntryPoint = "pthread_getcpuclockid", SetLastError = true)]
		private static extern int pthread_getcpuclockid(IntPtr thread, out int clockId);

		[DllImport("librt.so.1", EntryPoint = "clock_gettime", SetLastError = true)]
		private static extern int clock_gettime(int clockId, out timespec tp);

		[DllImport("libc.so.6", EntryPoint = "pthread_self", SetLastError = true)]
		private static extern IntPtr pthread_self();

		/// <summary>
		/// Returns CPU time of the calling thread in TimeSpan ticks (100 ns), as its Windows twin and
		/// the callers read it, or 0 when a native call fails or throws; failures are logged, never
		/// rethrown.
		/// </summary>
		public static Int64 GetThreadTime()
		{
			Int64 currentThreadTime = 0;

			try
			{
				IntPtr threadPtr = pthread_self();

				int clockId;
				if (pthread_getcpuclockid(threadPtr, out clockId) == 0)
				{
					timespec tv;
					if (clock_gettime(clockId, out tv) == 0)
					{
						// Total nanoseconds, e.g. 2 s and 500000000 ns give 2500000000.
						currentThreadTime = ((tv.tv_sec * 1000000000L) + tv.tv_nsec);
					}
					else
					{
						AgentLogger.Instance.Log.CriticalError("clock_gettime() Failed!");
					}
				}
				else
				{
					AgentLogger.Instance.Log.CriticalError("pthread_getcpuclockid() Failed!");
				}
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.CriticalErrorFormat("Exception: {0}", e.ToString());
			}

			// Integer division to ticks: 2500000000 ns becomes 25000000 ticks (2500 ms).
			return currentThreadTime / 100;
		}

		/// <summary>
		/// Two 64-bit fields, matching the timespec layout on 64-bit Linux.
		/// </summary>
		private struct timespec
		{
			public Int64 tv_sec;
			public Int64 tv_nsec;
		}
	}
}
