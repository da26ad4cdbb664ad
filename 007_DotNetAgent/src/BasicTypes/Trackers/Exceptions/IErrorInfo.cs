/*
 * Declares error details as string type and level, and an exception tracker. That tracker is both
 * an HTTP tracker and a tracker, exposes the error info and records errors into transaction metric
 * data using a configuration manager.
 */
using System;

using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.BasicTypes.Trackers.Exceptions
{
    public interface IErrorInfo
    {
        String ErrorType { get;}

        String ErrorLevel { get; }
    }

    public interface IExceptionTracker : BasicTypes.Trackers.http.IHttpTracker, ITracker
    {
        IErrorInfo ErrorInfo { get;}

        void TrackError(ITransactionMetricData transactionMetricData, IConfigurationManager configManager);
    }
}
