namespace DotNetAgent.Updater
{
	// Result of installing a new agent package (0 = success, as the update services read it).
	public enum ExitCode
	{
		Successfully_updated = 0,
		FailedToUpdate = 1
	}
}
