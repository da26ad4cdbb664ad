/*
 * Kinds of change a model object can carry through IChange.Change.
 */
namespace WebServerManager.Enumerations
{
    public enum ChangeType
    {
        None, Add, Delete, Update
    }
}
