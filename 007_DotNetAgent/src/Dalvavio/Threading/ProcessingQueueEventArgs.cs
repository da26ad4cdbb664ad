/*
 * Carries one work item of type T with an event, readable through Work.
 */
using System;

namespace Dalvavio.Threading
{
	public class ProcessingQueueEventArgs<T> : EventArgs
	{
		protected T work;
		public T Work { get { return work; } }

		public ProcessingQueueEventArgs(T work) : base()
		{
			this.work = work;
		}
	}
}
