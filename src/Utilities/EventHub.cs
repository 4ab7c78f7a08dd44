using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.EventHub
{
    public enum KnownEvents
    {
        RegistryChanged,
        ScheduledTask,
        AppProcessMonitor,
        AppxDeploymentMonitor,
        NetworkAddrChange,
        WlanConnectionChange
    }
}

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// One event: its name (a KnownEvents member or any name a client fires) and its args as JSON.
    /// </summary>
    public class Event : Serialization<Event>
    {
        public string Name { get; set; }

        public string EventArgs { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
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

    [JsonConverter(typeof(StringEnumConverter))]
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

    [JsonConverter(typeof(StringEnumConverter))]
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

    [JsonConverter(typeof(StringEnumConverter))]
    public enum WlanConnectionTrigger
    {
        Connected,
        Disconnected
    }

    public class WlanConnectionEventArgs : Serialization<WlanConnectionEventArgs>
    {
        public string InterfaceName { get; set; }

        public WlanConnectionTrigger Trigger { get; set; }
    }

    /// <summary>
    /// Args of RegistryChanged, fired by whoever serves the Evritra.Vantage.RegistryEvent contract.
    /// </summary>
    public class RegistryChangeEventArgs : Serialization<RegistryChangeEventArgs>
    {
        public string Key { get; set; }
    }

    /// <summary>
    /// Args of ScheduledTask, fired by the notifier that a scheduled task runs.
    /// </summary>
    public class ScheduledTaskEventArgs : Serialization<ScheduledTaskEventArgs>
    {
        public string TaskName { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    /// <summary>
    /// A subscription to the events of one name. In JSON the type of its EventSubArgs follows the name.
    /// </summary>
    [JsonConverter(typeof(EventSubscriptionConverter))]
    public class EventSubscription
    {
        public string Name { get; set; }

        public EventSubArgs EventSubArgs { get; set; }

        /// <summary>
        /// The existing subscription (or none) joined with the added one of the same name.
        /// </summary>
        public static EventSubscription Merge(EventSubscription existing, EventSubscription added)
        {
            if (existing == null)
            {
                return new EventSubscription { Name = added.Name, EventSubArgs = ArgsOf(added) };
            }

            return new EventSubscription { Name = existing.Name, EventSubArgs = ArgsOf(existing).Merge(ArgsOf(added)) };
        }

        /// <summary>
        /// What is left of the existing subscription once the removed one is taken out (null: nothing), and
        /// whether the removed one took anything out of it.
        /// </summary>
        public static Tuple<EventSubscription, bool> Remove(EventSubscription existing, EventSubscription removed)
        {
            if (existing == null || !string.Equals(existing.Name, removed.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Tuple.Create(existing, false);
            }

            var left = ArgsOf(existing).Remove(ArgsOf(removed), out var changed);
            return Tuple.Create(left == null ? null : new EventSubscription { Name = existing.Name, EventSubArgs = left }, changed);
        }

        internal static Type ArgsTypeOf(string name)
        {
            if (string.Equals(name, nameof(KnownEvents.RegistryChanged), StringComparison.OrdinalIgnoreCase))
            {
                return typeof(RegistryChangeEventSubArgs);
            }

            return string.Equals(name, nameof(KnownEvents.ScheduledTask), StringComparison.OrdinalIgnoreCase)
                ? typeof(ScheduleSubArgs)
                : typeof(EventSubArgs);
        }

        private static EventSubArgs ArgsOf(EventSubscription subscription)
        {
            return subscription.EventSubArgs ?? (EventSubArgs)Activator.CreateInstance(ArgsTypeOf(subscription.Name));
        }
    }

    internal class EventSubscriptionConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(EventSubscription);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var name = (string)json.GetValue(nameof(EventSubscription.Name), StringComparison.OrdinalIgnoreCase);
            var args = json.GetValue(nameof(EventSubscription.EventSubArgs), StringComparison.OrdinalIgnoreCase);
            return new EventSubscription
            {
                Name = name,
                EventSubArgs = (EventSubArgs)args?.ToObject(EventSubscription.ArgsTypeOf(name), serializer)
            };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class FullEventSubscrition : Serialization<FullEventSubscrition>
    {
        public EventSubscription[] EventSubscriptions { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// Args of a subscription that takes every event of its name.
    /// </summary>
    [XmlInclude(typeof(RegistryChangeEventSubArgs))]
    [XmlInclude(typeof(ScheduleSubArgs))]
    public class EventSubArgs : Serialization<EventSubArgs>
    {
        public virtual bool ShouldHandleEvent(Event ev)
        {
            return true;
        }

        internal virtual EventSubArgs Merge(EventSubArgs added)
        {
            return added;
        }

        /// <summary>
        /// These args less the removed ones (null when none is left); here nothing is left.
        /// </summary>
        internal virtual EventSubArgs Remove(EventSubArgs removed, out bool changed)
        {
            changed = true;
            return null;
        }

        /// <summary>
        /// The existing items, those of the same key replaced by the added ones.
        /// </summary>
        protected static List<T> Join<T>(List<T> existing, List<T> added, Func<T, string> key)
        {
            return Without(existing, added, key).Concat(added).ToList();
        }

        /// <summary>
        /// The existing items whose key no removed item has.
        /// </summary>
        protected static List<T> Without<T>(List<T> existing, List<T> removed, Func<T, string> key)
        {
            return existing.Where(item => !removed.Any(r => string.Equals(key(r), key(item), StringComparison.OrdinalIgnoreCase))).ToList();
        }

        protected static bool HasName(IEnumerable<string> names, string name)
        {
            return names.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The registry keys whose changes a subscriber takes.
    /// </summary>
    public class RegistryChangeEventSubArgs : EventSubArgs
    {
        [XmlArrayItem("Key")]
        public List<string> Keys { get; set; } = new List<string>();

        public override bool ShouldHandleEvent(Event ev)
        {
            return HasName(Keys, Serialization<RegistryChangeEventArgs>.FromJson(ev.EventArgs)?.Key);
        }

        internal override EventSubArgs Merge(EventSubArgs added)
        {
            return new RegistryChangeEventSubArgs { Keys = Join(Keys, ((RegistryChangeEventSubArgs)added).Keys, key => key) };
        }

        internal override EventSubArgs Remove(EventSubArgs removed, out bool changed)
        {
            var left = Without(Keys, ((RegistryChangeEventSubArgs)removed).Keys, key => key);
            changed = left.Count < Keys.Count;
            return left.Count == 0 ? null : new RegistryChangeEventSubArgs { Keys = left };
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ScheduleTrigger
    {
        Time,
        Daily
    }

    /// <summary>
    /// One scheduled task: once at StartBoundary (Time), or at its time of day every DaysInterval days (Daily).
    /// </summary>
    public class ScheduledTaskItem : Serialization<ScheduledTaskItem>
    {
        public string TaskName { get; set; }

        public ScheduleTrigger Trigger { get; set; }

        public DateTime StartBoundary { get; set; }

        public short DaysInterval { get; set; } = 1;
    }

    /// <summary>
    /// The scheduled tasks whose runs a subscriber takes.
    /// </summary>
    public class ScheduleSubArgs : EventSubArgs
    {
        public List<ScheduledTaskItem> Tasks { get; set; } = new List<ScheduledTaskItem>();

        public override bool ShouldHandleEvent(Event ev)
        {
            return HasName(Tasks.Select(task => task.TaskName), Serialization<ScheduledTaskEventArgs>.FromJson(ev.EventArgs)?.TaskName);
        }

        internal override EventSubArgs Merge(EventSubArgs added)
        {
            return new ScheduleSubArgs { Tasks = Join(Tasks, ((ScheduleSubArgs)added).Tasks, task => task.TaskName) };
        }

        internal override EventSubArgs Remove(EventSubArgs removed, out bool changed)
        {
            var left = Without(Tasks, ((ScheduleSubArgs)removed).Tasks, task => task.TaskName);
            changed = left.Count < Tasks.Count;
            return left.Count == 0 ? null : new ScheduleSubArgs { Tasks = left };
        }
    }
}
