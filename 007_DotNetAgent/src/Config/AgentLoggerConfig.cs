#region NameSpaces

using WelreRel.DotNetAgent.BasicTypes.Logging;
using System;
using System.IO;
using DotNetAgent.Util;

#endregion NameSpaces

namespace DotNetAgent.Config
{
	/// <summary>
	/// Provide configuration variables, functions related to Logger.
	/// </summary>    
	public class AgentLoggerConfig : ILoggerConfig
	{
		#region Initialize Defaults
		private static AgentLoggerConfig instance;
		/// <summary>
		/// Created on first access and reused afterwards. The public constructor still allows
		/// separate instances.
		/// </summary>
		public static AgentLoggerConfig Instance => instance ?? (instance = new AgentLoggerConfig());
		#endregion Initialize Defaults

		#region Constructors

		/// <summary>
		/// Initializes the AgentLoggerConfig Object with the default log path and the application name
		/// </summary>
		public AgentLoggerConfig()
		{
			string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// Logs go under the all-users application data folder. On a typical install this is
			// C:\ProgramData\DotNetAgent\AgentLogs.
			this.LogDefaultPath = Path.Combine(appDataPath, "DotNetAgent", "AgentLogs");
			this.ApplicationName = GeneralUtility.GetAppDomainName();
		}

		#endregion Constructors

		#region Public Properties

		public string LogDefaultPath { get; private set; }

		public string ApplicationName { get; private set; }



		#endregion Public Properties
	}
}
