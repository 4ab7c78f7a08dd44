/*
 * Keeps one agent per subscriber, which holds that subscriber's merged event subscriptions and
 * passes matching events from the shared EventPump to one attached callback. GetAgent creates an
 * agent on first use, stores it in a static map and hooks its OnEvent handler to EventPump.
 * RemoveAgent undoes this, and it also runs when a monitored process exits. Subscribing merges
 * into RegisteredEvents and unsubscribing removes from it. Registry-change and scheduled-task
 * subscriptions are also passed to their own event sources. Creation and removal for one
 * subscriber are serialized by a per-name lock from StringLocker.
 */
namespace Evritra.VantageService.ContractHandler.EventPump
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Linq;
    using Evritra.VantageService.EventPump.KnownEventSource;
    using Evritra.VantageService.EventPump;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.EventHub;
    using Evritra.VantageService.Utilities.EventHub.EventArgs;
    using Evritra.VantageService.Utilities.EventHub.Subscription;
    using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
    using Evritra.VantageService.Utilities.Impersonate;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.StringUtil;

    internal class EventAgent
    {
        /// <summary>
        /// The key is the subscriber name, which is either the decimal id of the requesting process
        /// or an addin name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EventAgent> Agents = new ConcurrentDictionary<string, EventAgent>();

        public Action<Event> CallbackAction { get; private set; }

        /// <summary>
        /// Holds one entry per event name, containing the subscription merged from every
        /// registration under that name.
        /// </summary>
        protected readonly ConcurrentDictionary<string, EventSubscription> RegisteredEvents = new ConcurrentDictionary<string, EventSubscription>();

        public static void RemoveAgent(string subscriber)
        {
            // Takes the same per-name lock as GetAgent, so a removal cannot interleave with the
            // creation of that subscriber's agent.
            lock (StringLocker.GetLockObject(subscriber))
            {
                if (Agents.TryRemove(subscriber, out var agent))
                {
                    agent.Destroy();
                }
            }
        }

        /// <summary>
        /// Only unhooks the agents from the pump; they stay in Agents along with their
        /// subscriptions, and GetAgent does not hook existing agents again.
        /// </summary>
        public static void StopEventDispatcher()
        {
            foreach (var agent in Agents.Values)
            {
                EventPump.Instance.EventTriggerd -= agent.OnEvent;
            }
        }

        protected EventAgent(string name)
        {
            // A numeric name is treated as a process id, and the agent removes itself when that
            // process exits; addin names are not monitored.
            if (int.TryParse(name, out var pid))
            {
                MoniterProcessExit(name, pid);
            }
        }

        private static void MoniterProcessExit(string name, int pid)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                // Exited is raised only after EnableRaisingEvents has been set.
                p.EnableRaisingEvents = true;
                p.Exited += (sender, args) => { RemoveAgent(name);};
            }
            catch (Exception e)
            {
                // A pid with no running process throws here; the error is only logged and the
                // agent stays registered.
                Logger.Warn(e.Message ?? "");
            }
        }

        //Default Behavior
        public virtual void InitializeEventSubscription()
        {
        }

        public virtual int FireEvent(Event ev)
        {
            // Calls the attached callback synchronously inside OnEvent and returns 0 in every
            // case.
            CallbackAction?.Invoke(ev);
            return 0;
        }

        public virtual int RegisterEvent(EventSubscription eventSubscription)
        {
            SubScribeEvent(eventSubscription);
            return 0;
        }

        /// <summary>
        /// Returns the remaining subscription together with a flag for whether anything was
        /// removed. Only when something was removed are the registry or scheduler sources told to
        /// drop the removed arguments.
        /// </summary>
        public virtual Tuple<EventSubscription, bool> UnRegisterEvent(EventSubscription eventSubscription)
        {
            RegisteredEvents.TryGetValue(eventSubscription.Name, out var oldSubscription);
            var modifyResult = EventSubscription.Remove(oldSubscription, eventSubscription);
            if (modifyResult.Item2)
            {
                if (eventSubscription.Name.Equals($"{KnownEvents.RegistryChanged}",
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    RegistryChangeEventSource.Instance.Unregister(
                        eventSubscription.EventSubArgs as RegistryChangeEventSubArgs);
                }
                else if (eventSubscription.Name.Equals($"{KnownEvents.ScheduledTask}",
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    SchedulerEventSource.Instance.DeleteTask(eventSubscription.EventSubArgs as
                        ScheduleSubArgs);
                }
            }

            // The remainder is stored first, and the key is deleted when nothing remains. The
            // null-safe checks in OnEvent cover the moment when a null value is still in the map.
            RegisteredEvents[eventSubscription.Name] = modifyResult.Item1;
            if (modifyResult.Item1 == null)
            {
                RegisteredEvents.TryRemove(eventSubscription.Name, out var _);
            }

            return modifyResult;
        }

        public virtual void SubScribeEvent(EventSubscription eventSubscription)
        {
            RegisteredEvents.TryGetValue(eventSubscription.Name, out var subscription);
            // On the first registration for a name, Merge receives null as the existing
            // subscription.
            var mergeResult = EventSubscription.Merge(subscription, eventSubscription);
            RegisteredEvents[eventSubscription.Name] = mergeResult;
            if (mergeResult.Name.Equals(KnownEvents.RegistryChanged.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Registry watching is registered under impersonation. If impersonation fails, the
                // merged subscription stays stored but the source is never told about it.
                using (var ih = new ImpersonateHelper())
                {
                    if (!ih.SuccefullyImpersonated)
                        return;
                    RegistryChangeEventSource.Instance.Register(mergeResult.EventSubArgs as
                        RegistryChangeEventSubArgs);
                }
            }

            if (mergeResult.Name.Equals(KnownEvents.ScheduledTask.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                SchedulerEventSource.Instance.Register(mergeResult.EventSubArgs as
                    ScheduleSubArgs);
            }
        }

        public void RegisterRegistryEvents()
        {
            // Does nothing when this agent holds no RegistryChanged entry; otherwise it registers
            // the stored arguments with the source again under impersonation.
            if (!RegisteredEvents.TryGetValue(nameof(KnownEvents.RegistryChanged), out var registrySubscription))
            {
                return;
            }

            using (var ih = new ImpersonateHelper())
            {
                if (!ih.SuccefullyImpersonated)
                    return;
                RegistryChangeEventSource.Instance.Register(registrySubscription.EventSubArgs as
                    RegistryChangeEventSubArgs);
            }
        }

        public static EventAgent GetAgent(string subscriber)
        {
            lock (StringLocker.GetLockObject(subscriber))
            {
                EventAgent agent;
                if (Agents.TryGetValue(subscriber, out var existagent))
                    agent = existagent;
                else
                {
                    // Names ending in "Addin" get an AddinEventAgent, with a case-sensitive
                    // comparison; all other names, including pid strings, get the base agent.
                    agent = subscriber.EndsWith("Addin", StringComparison.InvariantCulture)
                        ? new AddinEventAgent(subscriber)
                        : new EventAgent(subscriber);

                    Agents[subscriber] = agent;
                    // The handler is hooked only when the agent is created, so repeated lookups do
                    // not add it to the pump again.
                    EventPump.Instance.EventTriggerd += agent.OnEvent;
                }
                return agent;
            }
        }

        public static DateTime GetNextRunTime(string taskName)
        {
            return SchedulerEventSource.Instance.GetNextRuntime(taskName);
        }

        public FullEventSubscrition GetFullEventSubscription()
        {
            return new FullEventSubscrition {EventSubscriptions = RegisteredEvents.Values.ToArray()};
        }

        public void AttachCallback(Action<Event> callbackAction)
        {
            CallbackAction = callbackAction;
        }

        private void OnEvent(object sender, Event ev)
        {
            try
            {
                // Fires once per event if any stored subscription has the same name and its
                // arguments accept the event, however many subscriptions match.
                var shouldFire =
                    RegisteredEvents.Values.Any(subscription =>
                        subscription?.Name == ev.Name && subscription?.EventSubArgs.ShouldHandleEvent(ev) == true);
                if (shouldFire)
                {
                    FireEvent(ev);
                }
            }
            catch (Exception e)
            {
                // The exception is logged here, so it does not propagate into EventPump.
                Logger.Warn(e.Message);
            }
        }

        private void Destroy()
        {
            // Clearing CallbackAction also makes a running Listen loop in EventResponder see a
            // changed callback and cancel.
            CallbackAction = null;
            EventPump.Instance.EventTriggerd -= OnEvent;
        }
    }
}
