using System;

namespace Dalvavio.Threading
{
	/// <summary>
	/// Use this class to get the caught exception in ProcessingQueue work/action.
	/// </summary>
	public class ProcessingQueueExceptionEventArgs : EventArgs
	{
		protected Exception exception;
		public Exception Exception { get { return exception; } }

		/// <summary>
		/// The exception is stored as given; a null argument is not rejected here.
		/// </summary>
		public ProcessingQueueExceptionEventArgs(Exception e) : base()
		{
			exception = e;
		}
	}
}
