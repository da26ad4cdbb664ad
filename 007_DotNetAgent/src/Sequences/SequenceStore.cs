/*
 * Holds the running execution flow's ISequence in a single static ILocalStorage slot. Each call
 * wraps the storage and logs any exception instead of throwing, so GetSequence returns null both
 * when nothing was stored and when reading fails.
 */
using DotNetAgent.BasicTypes.Sequences;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.Util.ThreadLocal;
using DotNetAgent.Util.ThreadLocal;
using System;

namespace DotNetAgent.Sequences
{
    public class SequenceStore
    {
        /// <summary>
        /// Backed by AsyncLocal, so a value set before an await is still visible after it, while a
        /// value set inside a child task does not flow back to its caller.
        /// </summary>
        private static ILocalStorage<ISequence> threadLocalStorage = new ThreadLocalStorage<ISequence>();

        public static void AddSequence(ISequence sequence)
        {
            try
            {
                 threadLocalStorage.SetData(sequence);
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.Error("Ex: " + e.ToString());
            }
        }

        public static ISequence GetSequence()
        {
            ISequence sequence = null;
            try
            {
                sequence = threadLocalStorage.GetData();
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.Error("Ex: " + e.ToString());
            }
            return sequence;
        }

        /// <summary>
        /// Sets the slot to null for this flow only; other flows keep their own values.
        /// </summary>
        public static void RemoveSequence()
        {
            try
            {    
                threadLocalStorage.Clear();
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.Error("Ex: " + e.ToString());
            }
        }
    }
}
