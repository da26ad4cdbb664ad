/*
 * Accumulates error records: stack trace ids, an error time and count, and per-transaction details
 * found by name. It writes itself both as JSON and through a protocol writer, and Clear resets it.
 */
namespace DotNetAgent.BasicTypes.ErrorHandlers
{
    using DotNetAgent.BasicTypes.JSON;
    using DotNetAgent.BasicTypes.Protocol;
    using DotNetAgent.BasicTypes.StackTraces;
    using System;
    using System.Collections.Generic;

    public interface IErrorTrack : IJSONWriter, IProtocolWriter
    {
        IEnumerable<IStackTraceIdentifier> StackTraceIDs { get; }

        DateTime ErrorTime { get; }

        int ErrorCount { get; }

        IErrorTransactionDetails GetErrorTransactionDetails(string transactionName);

        /// <summary>
        /// Returns a bool, so callers can tell whether the id was taken; the meaning of false is
        /// left to the implementation.
        /// </summary>
        bool AddStackTrace(IStackTraceIdentifier stackTraceId);

        /// <summary>
        /// Takes no argument, so each call can change ErrorCount by a fixed step only.
        /// </summary>
        void IncrementException();

        void Clear();
    }
}
