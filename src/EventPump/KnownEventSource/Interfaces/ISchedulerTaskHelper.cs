using System;
using Microsoft.Win32.TaskScheduler;
using Directory = System.IO.Directory;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.EventPump.KnownEventSource.Interfaces
{
    public interface ISchedulerTaskHelper
    {
        ResultCode CreateTask(string taskName, TaskDefinition td);

        /// <summary>
        /// update the execAction for specific task
        /// </summary>
        void UpdateActionForTask(string taskName, ExecAction execActon);

        /// <summary>
        /// check if a task existed
        /// </summary>
        bool Exists(string taskName);

        /// <summary>
        /// delete a spec task
        /// </summary>
        bool DeleteTask(string taskName);

        bool IsDuplicate(string taskName, string content);

        DateTime GetNextRunTime(string taskName);
    }

    /// <summary>
    /// Succeed is 0, so default(ResultCode), such as an unset result field, reads as success rather
    /// than Error.
    /// </summary>
    public enum ResultCode
    {
        Succeed,
        Existed,
        NotExisted,
        Error
    }
}
