/*
 * Shared strings for update messages, the backup file name and msiexec command lines.
 */
namespace AutoUpdate
{
    public class UpdateConstants
    {
        public const string UPDATEFAILEDTEXT = "Update Failed. Please try again later";
        public static string UNINSTALL = "uninstall";
        public static string INSTALL = "install";

        public static string BACKUP = @"backup.msi";

        public const string MSIEXEC_FILENAME = "msiexec.exe";
        /// <summary>
        /// msiexec switches: /i installs, /x uninstalls and /qn runs without any user interface.
        /// </summary>
        public const string MSIEXEC_INSTALL = "/i";
        public const string MSIEXEC_UNINSTALL = "/x";
        public const string MSIEXEC_SILENT = "/qn";
        public static string PRODUCTINFO_LOCALPACKAGE = "LocalPackage";
    }
}
