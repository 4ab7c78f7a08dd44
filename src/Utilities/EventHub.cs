using System;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub
{
    public enum KnownEvents
    {
        RegistryChanged,
        ScheduledTask,
        AppProcessMonitor,
        AppxDeploymentMonitor,
        NetworkAddrChange
    }
}

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class Event : Serialization<Event>
    {
        public string Name { get; set; }

        public string EventArgs { get; set; }
    }

    public enum ProcMonitorTrigger
    {
        Started,
        Stopped
    }

    public class ProcessMonitorEventArgs : Serialization<ProcessMonitorEventArgs>
    {
        public string AppxPfn { get; set; }

        public string ProcessFullPath { get; set; }

        public ProcMonitorTrigger Trigger { get; set; }
    }

    public enum AppxDeploymentTrigger
    {
        Installed,
        Removed
    }

    public class AppxDeploymentEventArgs : Serialization<AppxDeploymentEventArgs>
    {
        public string User { get; set; }

        public AppxDeploymentTrigger Trigger { get; set; }

        public string AppxPfn { get; set; }

        public bool HasAllUserUninstalled { get; set; }
    }

    public enum NetworkChangeTrigger
    {
        ConnectionChange,
        AddressChange
    }

    public class NetworkChangeEventArgs : Serialization<NetworkChangeEventArgs>
    {
        public bool IsConnected { get; set; }

        public NetworkChangeTrigger Trigger { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    public class EventSubscription
    {
        public string Name { get; set; }

        public EventSubArgs EventSubArgs { get; set; }

        public static EventSubscription Merge(EventSubscription existing, EventSubscription added)
        {
            throw new NotImplementedException("Evritra.Vantage.EventHub");
        }

        public static Tuple<EventSubscription, bool> Remove(EventSubscription existing, EventSubscription removed)
        {
            throw new NotImplementedException("Evritra.Vantage.EventHub");
        }
    }

    public class FullEventSubscrition : Serialization<FullEventSubscrition>
    {
        public EventSubscription[] EventSubscriptions { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class EventSubArgs : Serialization<EventSubArgs>
    {
        public virtual bool ShouldHandleEvent(Event ev)
        {
            throw new NotImplementedException("Evritra.Vantage.EventHub");
        }
    }

    public class RegistryChangeEventSubArgs : EventSubArgs
    {
    }

    public class ScheduleSubArgs : EventSubArgs
    {
    }
}
