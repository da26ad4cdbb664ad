/*
 * Holds the id of the current tracker as one stored value, not as a real stack. Push overwrites
 * it, TryPop replaces it with a given parent id, and TryPeek reads it.
 */
using DotNetAgent.BasicTypes.Util.ThreadLocal;
using DotNetAgent.Util.StorageContext;

namespace DotNetAgent.Sequences
{
    public class CallStackManager : DotNetAgent.BasicTypes.Sequences.ICallStackManager
    {
        private ILocalStorage<int?> contextStorage;

        public CallStackManager()
        {
            contextStorage = new AsyncLocalStorage<int?>();
        }

    

        public void Push(int id)
        {
            contextStorage?.SetData(id);
        }

        public void TryPop(int uniqueId, int? parentId)
        {
            // A pop for a tracker that is not the current one leaves storage untouched, so a late
            // pop cannot overwrite a newer tracker's id.
            if (contextStorage?.GetData() != uniqueId) return;
            contextStorage?.SetData(parentId);

        }

        public int? TryPeek()
        {

            return contextStorage?.GetData();
        }

        public void Clear()
        {
            contextStorage?.Clear();
        }
    }
}
