/*
 * Detects a Google Cloud host by its metadata URL; no instance id is fetched.
 */
namespace DotNetAgent.HealthMonitor.Util.Cloud
{
	class GoogleCloudEnvironment : CloudEnvironment
	{
		public GoogleCloudEnvironment()
		{
			this.Name = "GOOGLECLOUD";
			// Find GCP magic url
			this.detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/computeMetadata/v1/");
		}
	}
}
