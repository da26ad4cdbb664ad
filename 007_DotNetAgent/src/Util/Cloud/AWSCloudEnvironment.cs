namespace DotNetAgent.Util.Cloud
{
	internal class AWSCloudEnvironment : CloudEnvironment
	{
		public AWSCloudEnvironment()
		{
			this.Name = "AWS";
			// The probe asks the metadata service for a session token (PUT with a token lifetime);
			// a 200 reply marks AWS and keeps the token for the instance-id read.
			AWSUrlDetectionStrategy strategy = new AWSUrlDetectionStrategy("http://169.254.169.254/latest/api/token");
			strategy.MethodType = "PUT";
			strategy.Headers["X-aws-ec2-metadata-token-ttl-seconds"] = "21600";
			this.detectionStrategy = strategy;
			this.detectionStrategy.CheckValidCloud();

			const string INSTANCE_ID_URL = "http://169.254.169.254/latest/meta-data/instance-id";
			this.InstanceName = this.GetInstanceId(INSTANCE_ID_URL);
		}
	}
}
