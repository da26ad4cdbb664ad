using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.ConnectionBuilders;
using DotNetAgent.Transactions;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Data;
using System.Security;
using DotNetAgent.BasicTypes.Communication;
using TransactionType = DotNetAgent.Transactions.TransactionType;

namespace DotNetAgent.Instrumenter.Factories.Db2
{
    /// <summary>
    /// Creates trackers for DB2 command execution methods.
    /// </summary>
    [SecuritySafeCritical]
    public class Db2CommandFactory
    {
		/// <summary>
		/// Factory method to create command tracker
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
		/// Command tracker
		/// </returns>
		[SecuritySafeCritical]
		public static dynamic InvokeTracker(object thisObj, object param1, object methodName, object componentNameObject) 
		{
			// param1 is not recorded; only the command, method name and component are used.
			return InvokeTracker(thisObj, methodName, componentNameObject);
		}



        /// <summary>
        /// Tracker method for command
        /// </summary>
        /// <param name="thisObj">
        /// The command object 
        /// </param>
        /// <param name="methodName">
        /// The invoked method name
        /// </param>
        [SecuritySafeCritical]
        public static dynamic InvokeTracker(object thisObj, object methodName, object componentNameObject)
        {
            dynamic tracker = null;
            try
            {
                if (!Agent.Instance.IsAgentEnabled) return null;
                if (Agent.Instance.AgentManager == null) return null;

				// With SQL capture off, no command is tracked at all.
				if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CanCaptureSql)
				{
				    AgentLogger.Instance.Log.Debug("Db2CommandFactory: CanCaptureSql is disabled.");
		            return null;
				}
			
				if(!(thisObj is IDbCommand))
				{
				    AgentLogger.Instance.Log.Debug("Db2CommandFactory: thisObj is not IDbCommand.");
					return null;
				}

				// Null name arguments become empty strings, so the signature never holds null
				// names.
				string componentName = (componentNameObject != null ? componentNameObject.ToString() : null) ?? string.Empty;
				string mName = (methodName != null ? methodName.ToString() : null) ?? string.Empty;

				IJointPointSignature jp = new JointPointSignature(thisObj, mName, string.Empty, componentName);
				tracker = StartSequence(jp);
                
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Db2CommandFactory.InvokeTracker Ex: {0}", e.ToString());

            }
            return tracker;
        }




        /// <summary>
        /// Starts the sequence for command executing methods
        /// </summary>
        /// <param name="jointPointSignature">
        /// Instrumented method signature
        /// </param>
        /// <returns>
        /// The tracker created for command
        /// </returns>
        [SecuritySafeCritical]
        public static dynamic StartSequence(IJointPointSignature jointPointSignature)
        {
            // Unlike InvokeTracker, this method has no agent-enabled check and no try/catch, so
            // exceptions reach the caller.
            var tx = TransactionService.GetCurrentTransaction();
            if (tx != null && tx.TransactionMetaData.IsDropped) return null;
            if (tx == null)
            {
                // Without a current transaction, SQL is tracked when TrackBackgroundSqlCalls is on
                // or when the application type is DOTNET.
                if (!Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().TrackBackgroundSqlCalls && Agent.Instance.ApplicationType != ApplicationType.DOTNET) return null;
                tx = TransactionService.GetOrCreateTransaction(false);
            } 

            AgentLogger.Instance.Log.DebugFormat("Db2CommandFactory: invoked for {0}",
                                                 jointPointSignature.MethodName);
            string transactionName=string.Empty;    
            // An existing name is reused. An unnamed transaction gets the method name as a
            // background transaction name and the current UTC time as its begin time.
            if (tx.TransactionMetaData.TransactionName != null)
                transactionName = tx.TransactionMetaData.TransactionName.RawTransactionName;
            else
            {
                #region Update Transaction Name and Type
                tx.TransactionMetaData.SetRequestBeginTime(DateTime.UtcNow);
                tx.SetTransactionName(jointPointSignature.MethodName, TransactionType.BackGround, TransactionNamePriority.CustomTransactionName);
                transactionName = tx.TransactionMetaData.TransactionName.RawTransactionName;
                #endregion
            }
            // Non-web transactions are tested for drop again after naming. Web ones rely only on
            // the check at the top.
            if (!tx.TransactionMetaData.IsWeb) {
                if (tx.TransactionMetaData.IsDropped) return null;
            }
            // Config is looked up by transaction name, so per-transaction values of SqlTraceT,
            // CanCaptureSql and parameterization apply to this tracker.
            IAgentConfig currConfig = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(transactionName);
            // The string is empty when the command has no connection or no connection string.
            string connectionString = (jointPointSignature.ThisObject as IDbCommand)?.Connection?.ConnectionString ?? string.Empty;
            DotNetAgent.BasicTypes.Trackers.db.IDbCommandTracker tracker = new DotNetAgent.Trackers.db.Db2CommandTracker(tx as ITransactionTrackerState,
																		  jointPointSignature,
																		  null,
																		  currConfig.SqlTraceT,
																		  currConfig.CanCaptureSql,
																		  currConfig.TransactionTraceSqlParameterize);
            
            
			tracker.SetConnectionInfoBuilder(new Db2ConnBuilder(jointPointSignature, connectionString));
            return tracker;
        }

		/// <summary>
		/// Tracker method for command
		/// </summary>
		/// <param name="trackerObj">
		/// The command tracker object 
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
			// The three-argument form goes through the async finish path, with the method's return
			// value.
			FinishTrackerFactory.FinishAsyncTracker(trackerObj, methodName, returnObj);
		}

		/// <summary>
		/// Tracker method for command
		/// </summary>
		/// <param name="trackerObj">
		/// The command tracker object 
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
