/*
 * Connects the agent to its server through an HTTP protocol object that the constructor builds and
 * initializes with the configured application name. Start queues Connect on the thread pool.
 * Connect stores each attempt's status in CommunicationStatus and retries while the server reports
 * NotConnected or InstanceAddFailed. It shuts the agent down on terminal codes and treats any
 * other code as success. After a success, the agent is marked alive, Connected is raised, and
 * after a 15-second wait one background thread starts running the agent's job executer. Stop logs
 * and tells the configuration manager to stop listening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Diagnostics;

using DotNetAgent.AgentService;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Config;

using WelreRel.DotNetAgent.Logging;

using System.Data;
using DotNetAgent.Util;

namespace DotNetAgent.Communication
{
	public class AgentCommunicationService : IAgentCommunicationService
	{
		readonly IHttpCommunicationProtocol httpCommProtocol;
		Thread scheduler;
		private IConfigurationManager configurationManager;
		IDotNetAgentService agentService;
		/// <summary>
		/// Volatile because the connect loop sets it on a thread-pool thread while
		/// IsConnectionSucessful may be read from other threads.
		/// </summary>
		volatile bool isConnectionSucessful = false;

		public event EventHandler Connected;
		public AgentCommunicationService(IDotNetAgentService agentService,
			IConfigurationManager configManager)
		{
			this.httpCommProtocol = new HttpCommunicationProtocol(configManager);
			this.httpCommProtocol.Initialize(configManager.GetCurrentConfig<IAgentConfig>().ApplicationName);
			this.agentService = agentService;
			this.configurationManager = configManager;
		}

		#region IAgentCommunicationService Members

		public bool IsConnectionSucessful
		{
			get { return isConnectionSucessful; }
		}

		public ICommunicationProtocol CommProtocol
		{
			get { return this.httpCommProtocol; }
		}

		public ICommunicationStatus CommunicationStatus { get; private set; }

		/// <summary>
		/// Creates the sending thread only while scheduler is null, so repeated calls never start a
		/// second one. IsBackground means this thread does not keep the process running.
		/// </summary>
		public void ScheduleCommunication(IJobExecuter executer)
		{
			if (scheduler == null)
			{
				scheduler = new System.Threading.Thread(new System.Threading.ThreadStart(executer.Execute));
				scheduler.IsBackground = true;
				scheduler.Name = "ServiceSendingThread";
				scheduler.Start();
				AgentLogger.Instance.Log.Info("Scheduler started");
			}
		}

		public void CancelScheduler()
		{
			AgentLogger.Instance.Log.Info("Scheduler stopped");
		}

		#endregion

		#region IService Members

		/// <summary>
		/// Returns at once; param is passed unchanged to the protocol's Connect on the pool thread.
		/// </summary>
		public void Start(object param)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(Connect, param);
		}

		public void Stop(object param)
		{
			CancelScheduler();
			configurationManager.StopListening();
			AgentLogger.Instance.Log.DebugFormat("{0} stopped", this.GetType());
		}

		#endregion

		#region IConnectionService Members

		public void Connect(object param)
		{

			AgentLogger.Instance.Log.DebugFormat("Connecting to server...");
			{
				bool continueLoop = true;

				// Shared with ReConnect by ref, so the wait grows across attempts of this one
				// Connect call.
				long connectRetryCount = -1;
				int sleepTime = 0;
				ICommunicationStatus commStatus = null;
				while (continueLoop)
				{
					try
					{
						if (connectRetryCount > 50)
							continueLoop = false;

						commStatus = httpCommProtocol.Connect(param);
						AgentLogger.Instance.Log.DebugFormat("Comm status from connect. {0}", commStatus.Status.CodeType.ToString());

						UpdateStatus(commStatus);
						// Terminal codes end the loop without success, so no Connected event and
						// no sending thread follow.
						if (commStatus.Status.CodeType == ResponseCodeType.AgentDelete ||
							commStatus.Status.CodeType == ResponseCodeType.LicenseExpired ||
							commStatus.Status.CodeType == ResponseCodeType.Exception ||
							commStatus.Status.CodeType == ResponseCodeType.Unknown ||
							commStatus.Status.CodeType == ResponseCodeType.InsufficientCredits ||
							commStatus.Status.CodeType == ResponseCodeType.AgentShutdown)
						{
							continueLoop = false;
							AgentLogger.Instance.Log.DebugFormat("Comm status from connect. {0}, Message: {1}",
																   commStatus.Status.CodeType.ToString(), commStatus.Status.Message);
							(this.agentService as IShutdownHandler).ShutDown(commStatus.Status);
							break;
						}
						// Retryable codes wait in ReConnect, then refresh configuration in the
						// finally block even if the wait throws, before the next attempt.
						if (commStatus.Status.CodeType == ResponseCodeType.NotConnected ||
							commStatus.Status.CodeType == ResponseCodeType.InstanceAddFailed)
						{
							try
							{
								try
								{
									ReConnect(ref connectRetryCount, ref sleepTime);
								}
								catch (Exception ex)
								{
									AgentLogger.Instance.Log.WarnFormat("InterruptedException in Connect. {0}", ex.Message);
								}
								continue;
							}
							finally
							{
								RefreshConfiguration();
							}
						}
						else
						{
							continueLoop = false;
							AgentLogger.Instance.Log.InfoFormat("Connection successful. {0}", commStatus.Status.CodeType.ToString());
							this.isConnectionSucessful = true;
							break;
						}


					}
					catch (Exception e)
					{
						AgentLogger.Instance.Log.ErrorFormat("Exception while connecting to app server: {0}", e.Message);
						AgentLogger.Instance.Log.ErrorFormat("st : {0}", e.StackTrace);
						continueLoop = false;
					}
				}
				if (isConnectionSucessful)
				{
					(agentService as IThreadAliveReporter).IsAlive = true;
					if (Connected != null)
						Connected.Invoke(this, new EventArgs());
					Thread.Sleep(1000 * 15);
					ScheduleCommunication(agentService as IJobExecuter);
				}
			}
		}

		/// <summary>
		/// Increments counter only while it is at most 40, adding one minute on each increment that
		/// lands on a multiple of ten. Traced from -1: the first call makes it 0 and waits 1
		/// minute. Calls reaching 10, 20, 30 and 40 raise the wait to 2, 3, 4 and 5 minutes. After
		/// 41 the counter stops, so the wait stays at 5 minutes.
		/// </summary>
		private static void ReConnect(ref long counter, ref int sleepTime)
		{
			if (counter <= 40)
			{
				if ((++counter % 10) == 0)
					sleepTime += 1000 * 60 * 1; // 1 minute
			}
			AgentLogger.Instance.Log.WarnFormat("Unable to connect with server. Will try to reconnect after {0} minute(s). Attempt no: {1}", sleepTime / 60000, counter);
			Thread.Sleep(sleepTime);
		}

		/// <summary>
		/// Swallows and logs failures so a bad refresh never stops the reconnect loop.
		/// </summary>
		public void RefreshConfiguration()
		{
			try
			{
				configurationManager.RefreshConfiguration();
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.ErrorFormat("Error while refreshing configuration", ex.Message);
				AgentLogger.Instance.Log.ErrorFormat("st:", ex.StackTrace);
			}
		}

		/// <summary>
		/// Returns four entries; application name and port come from the agent config current at
		/// call time.
		/// </summary>
		public object GetConnectionInfo()
		{
			Dictionary<string, object> connInfo = new Dictionary<string, object>();
			connInfo["application.type"] = ".Net";
			connInfo["application.name"] = configurationManager.GetCurrentConfig<IAgentConfig>().ApplicationName;
			connInfo["hostname"] = Dns.GetHostName();
			connInfo["port"] = configurationManager.GetCurrentConfig<IAgentConfig>().AgentServerPort;
			return connInfo;
		}

		#endregion

		public void UpdateStatus(ICommunicationStatus status)
		{
			CommunicationStatus = status;
		}

	}
}
