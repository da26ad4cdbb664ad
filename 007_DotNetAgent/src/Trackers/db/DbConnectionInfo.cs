/*
 * Describes a database endpoint taken from a connection string. A nested parser splits the string
 * into key/value pairs, and the factory picks database, user, server and port from known keys.
 * Host and IpAddress resolve the server lazily through DNS and cache results in fields. A parse
 * failure yields an instance holding only the raw string. Fewer than three pairs yields null.
 */
using System;
using DotNetAgent.BasicTypes.Trackers.db;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Trackers;
using System.Net;
using System.Collections.Specialized;

namespace DotNetAgent.Trackers.db
{
	public class DbConnectionInfo : IDbConnectionInfo
	{
		const string SQLEXPRESS = "\\sqlexpress";
		const string SQLEXPRESSSLASH = "\\sqlexpress";
		/// <summary>
		/// Raw server value; the Host getter rewrites it in place.
		/// </summary>
		string iServer = string.Empty;
		string ipAddress = string.Empty;
		string host = string.Empty;
		private DbConnectionInfo(string dataBase, string userName, string server, int port, string callType)
		{
			this.Database = dataBase;
			this.DbUser = userName;
			iServer = server;
			this.Port = port;
			this.CallType = callType;
		}

		private DbConnectionInfo(string connectionString)
		{
			this.ConnectionString = connectionString;
		}

		public static DbConnectionInfo CreateConnectionInfo(string connectionString)
		{
			DbConnectionInfo info = null;
			try
			{
				StringDictionary connDict = ConnectionParser.ParseConnectionString(connectionString);
				// With fewer than three pairs, or an empty string, info stays null and null is
				// returned.
				if (connDict != null && connDict.Count >= 3)
				{
					string initialCatalog = string.Empty;
					// StringDictionary keys are case-insensitive, so "Database" or "DATABASE" also
					// match here.
					if (connDict.ContainsKey("database"))
						initialCatalog = connDict["database"];
					else if (connDict.ContainsKey("Initial Catalog"))
						initialCatalog = connDict["Initial Catalog"];

					string userId = string.Empty;
					if (connDict.ContainsKey("User Id"))
						userId = connDict["User Id"];
					string server = string.Empty;

					// The first key found in this order wins, even if several are present.
					if (connDict.ContainsKey("server"))
						server = connDict["server"];
					else if (connDict.ContainsKey("Data Source"))
						server = connDict["Data Source"];
					else if (connDict.ContainsKey("node"))
						server = connDict["node"]; // cassandra
					else if (connDict.ContainsKey("nodes"))
						server = connDict["nodes"]; // elasticsearch
					else if (connDict.ContainsKey("servers"))
						server = connDict["servers"]; // memcached
					else if (connDict.ContainsKey("Contact Points"))
						server = connDict["Contact Points"]; // cassandra

					int port = 0;
					if (connDict.ContainsKey("port"))
					{
						// A non-numeric port throws; the catch then returns an instance holding
						// only the connection string.
						port = Convert.ToInt32(connDict["port"]);
					}
					info = new DbConnectionInfo(initialCatalog, userId, server, port, "DB");
				}

			}
			catch (Exception)
			{
				if (info == null)
				{
					info = new DbConnectionInfo(connectionString);
				}
			}
			return info;
		}

		public string Database { get; private set; }

		public string DbUser { get; private set; }

		public string ConnectionString
		{
			get;
			private set;
		}

		public int Port { get; set; }

		public string HostNameOrIP { get; set; }
		/// <summary>
		/// Computed once, then cached. The server text is lowercased and "\sqlexpress" is removed,
		/// so "MyServer\SQLEXPRESS" becomes "myserver". An IP is reverse-resolved and cut to its
		/// first label: a lookup returning "db01.corp.local" gives "db01". If the lookup fails, the
		/// IP text is kept. An empty result becomes "UnknownHost".
		/// </summary>
		public string Host
		{
			get
			{
				if (!string.IsNullOrEmpty(host)) return host;

				iServer = iServer.ToLower().Replace(SQLEXPRESS, string.Empty).Replace(SQLEXPRESSSLASH, string.Empty);
				host = iServer;
				IPAddress outVal;
				bool isIP = IPAddress.TryParse(iServer, out outVal);
				if (isIP)
				{
					try
					{
						IPHostEntry hostEntry = Dns.GetHostEntry(iServer);
						host = hostEntry.HostName.Split('.')[0];
					}
					catch
					{

					}
				}
				if (string.IsNullOrEmpty(host)) host = "UnknownHost";
				return host;
			}
			set { host = value; }
		}

		/// <summary>
		/// Resolves only a non-IP server name, so an IP server yields an empty string unless set.
		/// With several addresses the second is taken. Failures leave it empty and retry on the
		/// next read. If Host was read first, the lookup uses the lowercased, stripped server text.
		/// </summary>
		public string IpAddress
		{
			get
			{
				if (!string.IsNullOrEmpty(ipAddress)) return ipAddress;


				if (!string.IsNullOrEmpty(iServer))
				{
					try
					{
						IPAddress outVal;
						if (!IPAddress.TryParse(iServer, out outVal))
						{
							IPAddress[] ips = Dns.GetHostAddresses(iServer);
							if (ips.Length > 0)
							{
								ipAddress = ips.Length > 1 ? ips[1].ToString() : ips[0].ToString();
							}

						}
					}
					catch
					{

					}
				}
				return ipAddress;
			}
			set { ipAddress = value; }
		}

		public string CallType { get; private set; }

		private class ConnectionParser
		{
			/// <summary>
			/// Null or empty input returns null. Each ';' segment splits at its first '=', so
			/// values may contain '='. Segments without '=' are skipped. A repeated key makes Add
			/// throw, which sends CreateConnectionInfo to its fallback.
			/// </summary>
			public static StringDictionary ParseConnectionString(string connectionString)
			{
				StringDictionary strDict = null;
				if (!string.IsNullOrEmpty(connectionString))
				{
					// Data Source=.;database=Pub2;user id=myDesktop\ADministrator;pwd=[xyz]
					string[] keyValuePair = connectionString.Split(';');
					if (keyValuePair != null && keyValuePair.Length > 0)
					{
						strDict = new StringDictionary();
						foreach (string keyAndVal in keyValuePair)
						{
							string[] splittedData = keyAndVal.Split(new char[] { '=' }, 2);
							if (splittedData.Length > 1)
								strDict.Add(splittedData[0].Trim(), splittedData[1].Trim());
						}
					}
				}
				return strDict;
			}
		}
	}
}
