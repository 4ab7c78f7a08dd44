using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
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
                var description = task.ToJson();
                if (_taskHelper.IsDuplicate(task.TaskName, description))
                {
                    continue;
                }

                var definition = TaskService.Instance.NewTask();
                definition.RegistrationInfo.Description = description;
                if (task.Trigger == ScheduleTrigger.Daily)
                {
                    definition.Triggers.Add(new DailyTrigger(task.DaysInterval) { StartBoundary = task.StartBoundary });
                }
                else
                {
                    definition.Triggers.Add(new TimeTrigger(task.StartBoundary));
                }
                definition.Actions.Add(new ExecAction(NotifierPath, $"{KnownEvents.ScheduledTask} \"{task.TaskName}\""));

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

    /// <summary>
    /// Fires WlanConnectionChange when a wireless interface connects or disconnects.
    /// </summary>
    internal class WlanEventSource : IKnownEventSource
    {
        private static readonly Lazy<WlanEventSource> InstanceLazy = new Lazy<WlanEventSource>(() => new WlanEventSource());

        private readonly object _sync = new object();
        private Dictionary<string, bool> _connected = new Dictionary<string, bool>();

        public static WlanEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            lock (_sync)
            {
                _connected = WirelessConnections();
            }
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        }

        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }

        private void OnNetworkChanged(object sender, System.EventArgs e)
        {
            try
            {
                lock (_sync)
                {
                    var now = WirelessConnections();
                    foreach (var name in now.Keys.Union(_connected.Keys))
                    {
                        now.TryGetValue(name, out var isConnected);
                        _connected.TryGetValue(name, out var wasConnected);
                        if (isConnected != wasConnected)
                        {
                            Fire(name, isConnected ? WlanConnectionTrigger.Connected : WlanConnectionTrigger.Disconnected);
                        }
                    }
                    _connected = now;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to fire WLAN event, " + ex.Message);
            }
        }

        private static void Fire(string interfaceName, WlanConnectionTrigger trigger)
        {
            EventPump.Instance.FireEvent(new Event
            {
                Name = KnownEvents.WlanConnectionChange.ToString(),
                EventArgs = new WlanConnectionEventArgs { InterfaceName = interfaceName, Trigger = trigger }.ToJson()
            });
        }

        /// <summary>
        /// Each wireless interface, and whether it is connected (up).
        /// </summary>
        private static Dictionary<string, bool> WirelessConnections()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .ToDictionary(n => n.Name, n => n.OperationalStatus == OperationalStatus.Up);
        }
    }
}
