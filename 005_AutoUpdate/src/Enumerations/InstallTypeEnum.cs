/*
 * Kinds of installation a config can request; InstallOrUpdate is the config's default.
 */
namespace AutoUpdate.Enumerations
{
    public enum InstallTypeEnum
    {
        InstallOrUpdate,
        Install,
        Update,
        Client,
        PerMachine
    }
}
