/*
 * Turns ScheduledTask subscriptions into Windows Task Scheduler tasks in one folder through a task
 * helper. Each task runs the notifier executable beside the service, passing the event name and
 * the task name. A single lazily created instance holds the helper, and Register, DeleteTask and
 * GetNextRuntime all address tasks by TaskName.
 */
using System;
using System.IO;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32.TaskScheduler;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Keeps a Windows scheduled task for each task of the ScheduledTask subscriptions; when one runs, the
    /// product's notifier sends FireEvent ScheduledTask with its name.
    /// </summary>
    internal class SchedulerEventSource
    {
        private const string TaskFolder = "\\Evritra\\Vantage\\EventPump";

        private static readonly string NotifierPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evritra.Vantage.EventNotifier.exe");

        private static readonly Lazy<SchedulerEventSource> InstanceLazy = new Lazy<SchedulerEventSource>(() => new SchedulerEventSource());

        private readonly ISchedulerTaskHelper _taskHelper = new SchedulerTaskHelper(TaskFolder);

        public static SchedulerEventSource Instance => InstanceLazy.Value;

        /// <summary>
        /// Creates each task that is not there yet as it is described, or updates it.
        /// </summary>
        public void Register(ScheduleSubArgs args)
        {
            foreach (var task in args.Tasks)
            {
                // The serialized task becomes the scheduler description and goes to IsDuplicate
                // with the name; when the helper reports a duplicate, the task is left untouched.
                var description = task.ToJson();
                if (_taskHelper.IsDuplicate(task.TaskName, description))
                {
                    continue;
                }

                var definition = TaskService.Instance.NewTask();
                definition.RegistrationInfo.Description = description;
                // Daily tasks repeat every DaysInterval days from StartBoundary; any other trigger
                // becomes a single run at StartBoundary.
                if (task.Trigger == ScheduleTrigger.Daily)
                {
                    definition.Triggers.Add(new DailyTrigger(task.DaysInterval) { StartBoundary = task.StartBoundary });
                }
                else
                {
                    definition.Triggers.Add(new TimeTrigger(task.StartBoundary));
                }
                // The arguments read e.g. ScheduledTask "Nightly Scan"; the quotes keep a name
                // containing spaces as one argument.
                definition.Actions.Add(new ExecAction(NotifierPath, $"{KnownEvents.ScheduledTask} \"{task.TaskName}\""));

                // A failure throws with code 500 and ends the loop, so tasks earlier in the list
                // stay registered and later ones are never attempted.
                if (_taskHelper.CreateTask(task.TaskName, definition) != ResultCode.Succeed)
                {
                    throw new EventSubscribeException(500, "Not able to schedule task " + task.TaskName);
                }
            }
        }

        public void DeleteTask(ScheduleSubArgs args)
        {
            foreach (var task in args.Tasks)
            {
                _taskHelper.DeleteTask(task.TaskName);
            }
        }

        public DateTime GetNextRuntime(string taskName)
        {
            return _taskHelper.GetNextRunTime(taskName);
        }
    }
}
