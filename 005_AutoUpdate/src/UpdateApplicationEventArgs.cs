/*
 * Event payload for progress and success notices, carrying only a message.
 */
namespace AutoUpdate
{
    public class UpdateApplicationEventArgs : InfoEventArgs
    {
        public UpdateApplicationEventArgs(string message) : base(message)
        {
        }
    }
}
