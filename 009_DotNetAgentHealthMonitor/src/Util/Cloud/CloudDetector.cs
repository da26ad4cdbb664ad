/*
 * Works out whether the machine is a cloud VM by probing link-local metadata URLs, and reports a
 * platform name and host name for it. Each environment's constructor runs its probe and fetches
 * its instance id. CloudDetector then probes again in list order, AWS before Azure, and keeps the
 * first that answers. Without a match, the results fall back to WINDOWS and the DNS host name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace DotNetAgent.HealthMonitor.Util.Cloud
{
	class CloudDetectionStrategyBase
	{
		public CloudDetectionStrategyBase()
		{

		}
		internal virtual bool IsValid()
		{
			return false;
		}

		internal virtual string GetHttpResponse(string instanceIdUrl)
		{
			try
			{
				if (string.IsNullOrEmpty(instanceIdUrl))
				{
					return null;
				}

				var httpClient = new WebClient();
				var response = httpClient.DownloadString(instanceIdUrl);
				return response;
			}
			catch (Exception)
			{
			}

			return null;
		}
	}

	class UrlDetectionStrategy : CloudDetectionStrategyBase
	{
		public string Url { get; private set; }

		public UrlDetectionStrategy(string url)
		{
			this.Url = url;
		}

		internal override bool IsValid()
		{
			if (string.IsNullOrEmpty(this.Url))
			{
				return base.IsValid();
			}

			bool isValid = false;

			try
			{
				var request = WebRequest.Create(this.Url);
				// Each probe waits at most half a second, so a machine with no metadata service
				// fails fast.
				request.Timeout = 500; // in milliseconds
				using (var response = request.GetResponse() as HttpWebResponse)
				{
					// Only a 200 answer counts; error statuses and timeouts throw and are caught
					// as not valid.
					if ((response != null) && (response.StatusCode == HttpStatusCode.OK))
					{
						isValid = true;
					}
				}
			}
			catch (Exception)
			{
			}

			return isValid;
		}
	}

	public class CloudDetector : IDisposable
	{
		List<CloudEnvironment> cloudEnvironments = null;
		CloudEnvironment currentEnvironment = null;

		public CloudDetector()
		{
			cloudEnvironments = new List<CloudEnvironment>
			{
				new AWSCloudEnvironment(),
				new AzureCloudEnvironment()
			};

			currentEnvironment = cloudEnvironments.Find(p => p.IsValidEnvironment());
		}

		public string GetHostIdentifier() 
		{
			const string WINDOWS_PLATFORM = "WINDOWS";
			if (currentEnvironment == null)
			{
				return WINDOWS_PLATFORM;
			}

			return currentEnvironment.Name ?? WINDOWS_PLATFORM;
		}

		public string GetHostName() 
		{
			var hostName = System.Net.Dns.GetHostName();

			if (currentEnvironment == null)
			{
				return hostName;
			}

			// A cloud match whose instance id fetch failed still falls back to the DNS name.
			return currentEnvironment.InstanceName ?? hostName;
		}

		public void Dispose()
		{
			currentEnvironment = null;
			cloudEnvironments.Clear();
		}
	}
}
