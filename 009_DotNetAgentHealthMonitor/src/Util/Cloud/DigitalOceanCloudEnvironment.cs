/*
 * Detects a DigitalOcean host by its metadata URL; no instance id is fetched.
 */
namespace DotNetAgent.HealthMonitor.Util.Cloud
{
	class DigitalOceanCloudEnvironment : CloudEnvironment
	{
		public DigitalOceanCloudEnvironment()
		{
			this.Name = "DIGITALOCEAN";
			// Find DO magic url
			detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/metadata/v1/");
		}
	}
}
