/*
 * Static hooks that bracket a database call with a tracker. InvokeTracker proceeds only when the
 * agent is enabled and SQL capture is on. It uses the thread's current sequence, or creates one
 * when background transactions are enabled, and starts a tracker for a command or a data adapter.
 * FinishTracker later finishes the current sequence's starting tracker. Both catch and log every
 * exception, so nothing propagates to the caller.
 */
using System;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Sequences;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes;
using System.Data;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.db;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Trackers.db;

namespace DotNetAgent.Instrumenter.Factories.Db
{
	public class ExecuteReaderTrackerFactory
	{

		public static void InvokeTracker(object thisObj, object methodName)
		{
			try
			{
				if (!Agent.Instance.IsAgentEnabled)
					return;
				if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql)
					return;

				ISequence seq = Sequence.CurrentSequence;
				// Without a current sequence, only the background-transaction setting allows the
				// call to be tracked.
				if (seq == null && !Agent.Instance.ConfigManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction)
				{
					AgentLogger.Instance.Log.Debug("Enable background transaction to view this db transaction.");
					return;
				}

				// Marks a sequence created here. StartTracker receives this flag, and only such
				// sequences are checked for dropping.
				bool trackerAdded = false;
				if (seq == null)
				{
					seq = Sequence.NewOrCurSequence;
					trackerAdded = true;
				}

				IJointPointSignature jps = new JointPointSignature(new object[] { thisObj, methodName });

				if (jps.ThisObject is IDbCommand || jps.ThisObject is IDbDataAdapter)
				{
					IDbCommandTracker commandTracker = null;
					// Commands are checked first, so an object implementing both interfaces gets a
					// DbCommandTracker.
					if (jps.ThisObject is IDbCommand)
						commandTracker = new DbCommandTracker(seq, jps, null,
														Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().SqlTraceT,
														Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql,
														Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TransactionTraceSqlParameterize);
					else if (jps.ThisObject is IDbDataAdapter)
						commandTracker = new DataAdapterDbTracker(seq, jps, null,
														Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().SqlTraceT,
														Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql,
														Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TransactionTraceSqlParameterize);

					if (commandTracker == null)
					{
						AgentLogger.Instance.Log.Error("tracker is not created. tracker is null");
						return;
					}
					seq.StartTracker(commandTracker, Agent.Instance.AgentManager.TrackerFactory, Agent.Instance, trackerAdded);
					// For a sequence created by this call, DropSequence decides from configuration
					// whether to discard it; if so, it is released immediately.
					if (trackerAdded && seq.DropSequence(Agent.Instance.ConfigManager))
					{
						AgentLogger.Instance.Log.Debug("Sequence dropped..!");
						seq.Release();
						return;
					}
				}
				else
				{
					AgentLogger.Instance.Log.Debug("Object is neither dbcommand nor dbdataadaptor.");
				}
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.CriticalErrorFormat("exception: {0}-{1}", ex.Message, ex.StackTrace.ToString());
			}
		}

		/// <summary>
		/// The argument is not used. It does nothing when the thread has no current sequence.
		/// </summary>
		public static void FinishTracker(object dummy)
		{
			try
			{
				ISequence seq = Sequence.CurrentSequence;
				if (seq != null)
					seq.FinishTracker(seq.TrackerAtStart, Agent.Instance);
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.CriticalErrorFormat("exception in finish tracker of ExecuteReaderFactory: {0}-{1}", ex.Message, ex.StackTrace.ToString());
			}
		}
	}
}
