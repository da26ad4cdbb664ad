/*
 * Target-type strings; TargetsBehaviour defaults its TargetType to PROCESS.
 */
namespace HealthMonitor.Constants
{
    public class TargetTypes
    {
        public const string PROCESS = "Process";
        public const string ASSEMBLY = "File";
    }
}
