using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Transactions;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Data;
using System.Security;
using TransactionType = DotNetAgent.Transactions.TransactionType;

namespace DotNetAgent.Instrumenter.Factories.Db2
{
	[SecuritySafeCritical]
	public class Db2ConnectionFactory
	{
		/// <summary>
		/// Populates jointpoint signature and invokes the tracker
		/// </summary>
		/// <param name="thisObj">
		/// The object which invokes the method
		/// </param>
		/// <param name="param1">
		/// Parameter1 of the method that is invoked
		/// </param>
		/// <param name="methodName">
		/// The method name that is invoked
		/// </param>
		/// <returns>
		/// Tracker object to that method
		/// </returns>
		[SecuritySafeCritical]
		public static dynamic InvokeTracker(object thisObj, object param1, object methodName, object componentNameObject)
		{		
			// param1 is not recorded; only the connection, method name and component are used.
			return InvokeTracker(thisObj, methodName, componentNameObject);
		}



		/// <summary>
		/// Creates a tracker for connection methods
		/// </summary>
		/// <param name="thisObj">
		/// The connection object 
		/// </param>
		/// <param name="methodName">
		/// The invoked method name
		/// </param>
		[SecuritySafeCritical]
		public static dynamic InvokeTracker(object thisObj, object methodName, object componentNameObject)
		{
			DotNetAgent.BasicTypes.Trackers.db.IDbConnectionTracker tracker = null;
			try
			{
				if (!Agent.Instance.IsAgentEnabled) return null;
				if (Agent.Instance.AgentManager == null) return null;
                
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql) return null;
				if (!(thisObj is IDbConnection)) return null;
				
				string componentName = (componentNameObject != null ? componentNameObject.ToString() : null) ?? string.Empty;
				string mName = (methodName != null ? methodName.ToString() : null) ?? string.Empty;
				// Closing a connection that is already closed is not tracked. The method name is
				// matched by ordinal suffix, for example "DB2Connection.Close".
				if((mName.EndsWith(".Close", StringComparison.Ordinal)) && (((IDbConnection)thisObj).State == ConnectionState.Closed)) return null;
				IJointPointSignature jp = new JointPointSignature(thisObj, mName, string.Empty, componentName);

				var tx = TransactionService.GetCurrentTransaction();
                bool isCreated = false;
				if (tx == null)
				{
				    // Unlike the command factory, there is no exception for the DOTNET application
				    // type. Without a current transaction, connections are tracked only when
				    // TrackBackgroundSqlCalls is on.
				    if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TrackBackgroundSqlCalls) return null;
                    
    				tx = TransactionService.GetOrCreateTransaction(false);
                    isCreated = true;
					tx.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
					tx.SetTransactionName(jp.MethodName, TransactionType.BackGround, TransactionNamePriority.CustomTransactionName);
					if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService && !tx.IsConnectedToExporter)
					{
						ExporterUtility.SendConnectInfoToExporter(Agent.Instance, tx);

					}
					// A new transaction is tested for drop only after it has been named and, in
					// exporter mode, connected.
					if (tx.TransactionMetaData.IsDropped) return null;
				}
				else if (tx.TransactionMetaData.IsDropped)
				{
					return null;
				}

				// An empty string is used when the connection string is null.
				string connectionString = (thisObj as IDbConnection)?.ConnectionString ?? string.Empty;
				tracker = new DotNetAgent.Trackers.db.DbConnectionTracker(tx as ITransactionTrackerState, jp, null);
				tracker.SetConnectionInfoBuilder(new Db2ConnBuilder(jp, connectionString));
            }
            catch (Exception e)
            {
				AgentLogger.Instance.Log.CriticalErrorFormat("Db2ConnectionFactory.InvokeTracker Ex: {0}", e.ToString());

            }
			return tracker;
		}

		/// <summary>
		/// Tracker method for connection
		/// </summary>
		/// <param name="trackerObj">
		/// The connection tracker object 
		/// </param>
		/// <param name="methodName">
		/// The invoked method name
		/// </param>
		/// <param name="returnObj">
		/// Return object if any otherwise null
		/// </param>
        [SecuritySafeCritical]
		public static void FinishTracker(object trackerObj, object methodName, object returnObj)
		{
			FinishTrackerFactory.FinishAsyncTracker(trackerObj, methodName, returnObj);
		}

		/// <summary>
		/// Tracker method for connection
		/// </summary>
		/// <param name="trackerObj">
		/// The connection tracker object 
		/// </param>
		/// <param name="methodName">
		/// The invoked method name
		/// </param>
		[SecuritySafeCritical]
		public static void FinishTracker(object trackerObj, object methodName)
		{
			FinishTrackerFactory.FinishTracker(trackerObj, methodName);
		}
	}
}
