/*
 * Describes each candidate host environment as a name, an optional instance name and an
 * auto-scaling flag, backed by a detection strategy. The base class reports an environment as
 * valid only when a strategy exists and has set IsValidCloud, so a strategy whose CheckValidCloud
 * never ran counts as invalid. DockerEnvironment runs its check in the constructor and copies the
 * container id into InstanceName. The DigitalOcean and Google classes only create URL strategies
 * and do not run the check here.
 */
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Util.Cloud
{
    internal abstract class CloudEnvironment
    {
        protected CloudDetectionStrategyBase detectionStrategy;

        public string Name { get; protected set; }
        public string InstanceName { get; protected set; }
        public bool AutoScalingEnabled { get; protected set; }

        public CloudEnvironment()
        {
            // This default is the same value CloudDetector falls back to when it detects nothing.
            Name = "WINDOWS";
            detectionStrategy = null;
            AutoScalingEnabled = false;
        }

        internal virtual bool IsValidEnvironment()
        {
            return detectionStrategy != null && detectionStrategy.IsValidCloud;
        }

        internal virtual string GetInstanceId(string instanceMetaDataUrl)
        {
            if (IsValidEnvironment())
                return detectionStrategy.GetInstanceIdFromUrl(instanceMetaDataUrl);
            return null;
        }

        internal virtual void SetAutoScaleEnabled()
        {
            AutoScalingEnabled = false;
        }
    }

    internal class DigitalOceanCloudEnvironment : CloudEnvironment
    {
        public DigitalOceanCloudEnvironment()
        {
            Name = "DIGITALOCEAN";
            detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/metadata/v1/");

        }
    }

    internal class GoogleCloudEnvironment : CloudEnvironment
    {
        public GoogleCloudEnvironment()
        {
            Name = "GOOGLECLOUD";
            detectionStrategy = new UrlDetectionStrategy("http://169.254.169.254/computeMetadata/v1/");
        }
    }

    internal class DockerEnvironment : CloudEnvironment
    {
        public DockerEnvironment()
        {
            Name = "DOCKER";
            detectionStrategy = new DockerDetectionStrategy();
            detectionStrategy.CheckValidCloud();
            InstanceName = GetInstanceId(null);
            // This is set even when detection fails, but CloudDetector reads it only after
            // choosing this environment as valid.
            AutoScalingEnabled = true;
        }

       internal override string GetInstanceId(string instanceMetaDataUrl)
        {
            if (IsValidEnvironment())
                return (detectionStrategy as DockerDetectionStrategy).GetInstanceId();
            return null;
        }
    }
}
