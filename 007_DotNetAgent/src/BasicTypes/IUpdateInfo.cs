/*
 * Update record: version, int status, scheduled time and exception info, each with a setter
 * method, plus Save. SetSchedule takes the time as a string while ScheduledTime is a DateTime, so
 * implementations must convert it.
 */
namespace DotNetAgent.BasicTypes
{
    using System;

    public interface IUpdateInfo
    {
        string UpdateVersion { get; }

        int UpdateStatus { get; }

        DateTime ScheduledTime { get; }

        string ExceptionInfo { get; }

        void SetStatus(int status);

        void SetVersion(string version);

        void SetSchedule(string scheduledTime);

        void SetExceptionInfo(string exceptionInfo);

        void Save();
    }
}
