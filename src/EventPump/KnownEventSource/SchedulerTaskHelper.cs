/*
 * Manages Windows scheduled tasks kept in one Task Scheduler folder given at construction. Every
 * method addresses a task as the folder path, a backslash and the task name, through the shared
 * TaskService instance. Creation registers into the folder, first creating the folder if it is
 * absent. The other methods look up, edit, compare, delete or read the next run time of a task
 * there.
 */
using System;
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;
using Evritra.VantageService.Utilities;
using Microsoft.Win32.TaskScheduler;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    class SchedulerTaskHelper : ISchedulerTaskHelper
    {
        private readonly string _path;

        public SchedulerTaskHelper(string path) { _path = path; }
        
        public ResultCode CreateTask(string taskName, TaskDefinition td)
        {
            try
            {
                // A null result from GetFolder triggers folder creation under the root, and the
                // folder object is disposed after registering.
                using (var tf = TaskService.Instance.GetFolder(_path) ?? TaskService.Instance.RootFolder.CreateFolder(_path, (string)null, true))
                {
                    tf.RegisterTaskDefinition(taskName, td);
                    return ResultCode.Succeed;
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return ResultCode.Error;
        }

        public void UpdateActionForTask(string taskName, ExecAction execActon)
        {
            var task = TaskService.Instance.GetTask(_path + "\\" + taskName);
            if (task == null) { return; }
            // Replaces only the first action. A task with no actions throws here, and this method
            // does not catch it.
            task.Definition.Actions.RemoveAt(0);
            task.Definition.Actions.Add(execActon);
            task.RegisterChanges();
        }

        public bool Exists(string taskName) { return TaskService.Instance.GetTask(_path + "\\" + taskName) != null; }

        public bool DeleteTask(string taskName)
        {
            try
            {                
                var tf = TaskService.Instance.GetFolder(_path);
                tf.DeleteTask(taskName, true);
                return true;
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return false;
        }

        public bool IsDuplicate(string taskName, string content)
        {
            try
            {
                var task = TaskService.Instance.GetTask(_path + "\\" + taskName);
                // Compares content with the task's registration description. A missing task gives
                // null, so the result is false, while null content throws, is logged, and also
                // gives false.
                if (content.Equals(task?.Definition.RegistrationInfo.Description)) { return true; }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return false;
        }

        public DateTime GetNextRunTime(string taskName)
        {
            var task = TaskService.Instance.GetTask(_path + "\\" + taskName);
            // Unlike the other lookups, a missing task raises an exception here rather than
            // returning a default value.
            if (task == null) { throw new Exception("Schedule Task Does not exist!!"); }
            return task.NextRunTime;
        }
    }
}
