/*
 * Identifies an Azure VM by probing its maintenance metadata URL, then reads InstanceInfo to fill
 * InstanceName.
 */
using System;
using System.Collections;

namespace DotNetAgent.HealthMonitor.Util.Cloud
{
	class AzureCloudEnvironment : CloudEnvironment
	{
		public AzureCloudEnvironment()
		{
			this.Name = "AZURE_VM";
			this.detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/metadata/v1/maintenance");
			const string AZUREVM_INSTANCE_META_DATA_API = "http://169.254.169.254/metadata/v1/InstanceInfo";
			this.InstanceName = this.GetInstanceId(AZUREVM_INSTANCE_META_DATA_API);
		}

		internal override string GetInstanceId(string instanceMetaDataUrl)
		{
			string instanceId = null;
			string response = base.GetInstanceId(instanceMetaDataUrl);
			if (!string.IsNullOrEmpty(response))
			{
				// The response is parsed as JSON into a Hashtable, and its "ID" entry becomes the
				// instance id; an empty response, JSON that is not an object, or a missing key all
				// leave null.
				Hashtable ht = JSONAdaptor.JSONFormatter.Instance.ToObject(response) as Hashtable;
				if (ht != null && ht.ContainsKey("ID"))
				{
					instanceId = Convert.ToString(ht["ID"]);
				}
			}
			return instanceId;
		}

	}
}
