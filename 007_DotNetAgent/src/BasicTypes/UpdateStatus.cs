namespace DotNetAgent.BasicTypes
{
    // Status values an update info is set to so that the update services report their own status again: they send it
    // whenever the two differ, and no real status has these values.
    public static class UpdateStatus
    {
        public const int MISSING_INFO = -2;

        public enum UpdateStatusCodes
        {
            CALLED_FOR_UPDATE = -3
        }
    }
}
