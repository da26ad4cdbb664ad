namespace DotNetAgent.Updater
{
	// Last known error of an update, as the agent reads it back ("update.status"); the values are AutoUpdate.Constants' error codes.
	public enum UpdateStatus
	{
		UPDATE_NONE = AutoUpdate.Constants.ERROR_SUCCESS,
		DOWNLOAD_FAILED = AutoUpdate.Constants.ERROR_DOWNLOAD_FAILED,
		UPDATE_ROLLBACK_FAILED = AutoUpdate.Constants.ERROR_ROLLBACK_FAILED,
		UPDATE_FAILED = AutoUpdate.Constants.ERROR_UPDATE_FAILED
	}
}
