/*
 * Identifies an AWS host by probing its metadata URL, then reads the instance-id response as plain
 * text into InstanceName, which stays null if either request fails.
 */
namespace DotNetAgent.HealthMonitor.Util.Cloud
{
	class AWSCloudEnvironment : CloudEnvironment
	{
		public AWSCloudEnvironment()
		{
			this.Name = "AWS";
			// Find AWS magic url
			this.detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/latest/meta-data");

			const string INSTANCE_ID_URL = "http://169.254.169.254/latest/meta-data/instance-id";
			this.InstanceName = this.GetInstanceId(INSTANCE_ID_URL);
		}

		internal override string GetInstanceId(string instanceMetaDataUrl)
		{
			return base.GetInstanceId(instanceMetaDataUrl);
		}
	}
}
