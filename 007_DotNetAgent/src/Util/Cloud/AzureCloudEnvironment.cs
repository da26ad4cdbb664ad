using System;
using System.Collections;

namespace DotNetAgent.Util.Cloud
{
	internal class AzureCloudEnvironment : CloudEnvironment
	{
		public AzureCloudEnvironment()
		{
			this.Name = "AZURE_VM";
			this.detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/metadata/v1/maintenance");
			this.detectionStrategy.CheckValidCloud();
			const string AZUREVM_INSTANCE_META_DATA_API = "http://169.254.169.254/metadata/v1/InstanceInfo";
			this.InstanceName = this.GetInstanceId(AZUREVM_INSTANCE_META_DATA_API);
		}

		internal override string GetInstanceId(string instanceMetaDataUrl)
		{
			string instanceId = null;
			string response = base.GetInstanceId(instanceMetaDataUrl);
			// An empty or failed response leaves the instance name null; only the "ID" key of the
			// JSON reply is read.
			if (!string.IsNullOrEmpty(response))
			{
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
