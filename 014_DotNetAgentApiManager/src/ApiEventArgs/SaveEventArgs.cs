/*
 * Event data for a save, with an instrumentation flag set only at construction.
 */
namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class SaveEventArgs : System.EventArgs
    {
        public SaveEventArgs(bool isInstrument)
        {
            IsInstrument = isInstrument;
        }

        public bool IsInstrument { get; private set; }
    }
}
