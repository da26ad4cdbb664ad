/*
 * Base for cloud platforms: a subclass sets Name and a detection strategy, and the instance id is
 * fetched only after that strategy's probe succeeds, otherwise it is null.
 */
namespace DotNetAgent.HealthMonitor.Util.Cloud
{
	abstract class CloudEnvironment
	{
		public string Name { get; protected set; }
		public string InstanceName { get; protected set; }
		protected CloudDetectionStrategyBase detectionStrategy = null;

		public CloudEnvironment()
		{
			this.Name = "WINDOWS";
			this.detectionStrategy = null;
		}

		internal virtual bool IsValidEnvironment()
		{
			return (detectionStrategy != null) && detectionStrategy.IsValid();
		}

		internal virtual string GetInstanceId(string instanceMetaDataUrl)
		{
			if (this.IsValidEnvironment())
			{
				return this.detectionStrategy.GetHttpResponse(instanceMetaDataUrl);
			}

			return null;
		}

	}
}
