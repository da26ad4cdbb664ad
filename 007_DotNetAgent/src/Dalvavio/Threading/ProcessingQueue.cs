using System;
using System.Collections.Generic;
using System.Threading;
using WelreRel.DotNetAgent.Logging;

namespace Dalvavio.Threading
{
	/// <summary>
	/// Work queue served by one background thread of its own: items queued with QueueForWork are
	/// handed to DoWork one at a time, in order. An exception thrown by a handler goes to
	/// WorkException and the thread goes on with the next item.
	/// </summary>
	public class ProcessingQueue<T>
	{
		public delegate void DoWorkDlgt(object sender, ProcessingQueueEventArgs<T> args);
		public delegate void WorkExceptionDlgt(object sender, ProcessingQueueExceptionEventArgs args);

		public event DoWorkDlgt DoWork;
		public event WorkExceptionDlgt WorkException;

		private readonly Queue<T> queue = new Queue<T>();
		private readonly AgentLog log;
		private readonly Thread worker;
		private volatile bool stopped;

		public ProcessingQueue(AgentLog log, string threadName)
		{
			this.log = log;
			worker = new Thread(Run);
			worker.IsBackground = true;
			worker.Name = threadName;
			worker.Start();
		}

		public void QueueForWork(T work)
		{
			lock (queue)
			{
				if (stopped)
					return;
				queue.Enqueue(work);
				Monitor.Pulse(queue);
			}
		}

		/// <summary>
		/// Ends the worker thread; items still queued are dropped.
		/// </summary>
		public void Stop()
		{
			lock (queue)
			{
				stopped = true;
				queue.Clear();
				Monitor.PulseAll(queue);
			}
		}

		private void Run()
		{
			while (true)
			{
				T work;
				lock (queue)
				{
					while (queue.Count == 0 && !stopped)
						Monitor.Wait(queue);
					if (stopped)
						return;
					work = queue.Dequeue();
				}
				try
				{
					DoWork?.Invoke(this, new ProcessingQueueEventArgs<T>(work));
				}
				catch (Exception e)
				{
					if (log != null && log.IsDebugEnabled)
						log.DebugFormat("Processing queue {0}: work failed. {1}", worker.Name, e.Message);
					try
					{
						WorkException?.Invoke(this, new ProcessingQueueExceptionEventArgs(e));
					}
					catch (Exception)
					{
					}
				}
			}
		}
	}
}
