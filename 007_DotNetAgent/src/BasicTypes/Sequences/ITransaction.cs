/*
 * A running transaction: naming with type and priority, the current tracker, component counts,
 * metadata and metric data, completion through End and Finish, hold and release, error capture and
 * disposal.
 */
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Trackers;
using System;
using DotNetAgent.Transactions;
using DotNetAgent.Trackers.Exceptions;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITransaction
    {       
        bool SetTransactionName(string transactionName, TransactionType transactionType,
            TransactionNamePriority transactionPriority);
        ITracker CurrentTracker { get; }
        /// <summary>
        /// The default false comes from this declaration whenever the method is called through the
        /// interface, whatever default an implementation declares.
        /// </summary>
        void End(bool forceEnd = false);
        IComponentCountManager ComponentCountManager { get; }
        
        ITransactionMetaData TransactionMetaData { get; }
        ITransactionMetricData TransactionMetricData { get; }

        bool IsFinished { get; }

        bool IsRootTrackerFinished { get; }

        bool Finish();

        void Hold();

        void Release();

        ExceptionTracker CaptureError(System.Exception exception);

        void Dispose();

        bool IsConnectedToExporter { get; set; }

    }
}
