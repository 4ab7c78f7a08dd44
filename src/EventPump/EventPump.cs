/*
 * A single process-wide dispatcher that takes events from four known sources and raises
 * EventTriggerd on one dedicated background thread. FireEvent queues an event and sets an
 * auto-reset signal, and the thread drains the queue and then waits for the next signal. Start
 * starts the sources and then the thread. Stop stops the sources, marks the pump stopped and wakes
 * the thread, which drains what is queued and exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Evritra.VantageService.EventPump.KnownEventSource;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.EventPump
{
    public class EventPump
    {
        public static EventPump Instance { get { return InstanceLazy.Value; } }

        public event EventHandler<Event> EventTriggerd;

        /// <summary>
        /// The sources are singletons, and Start and Stop call them in list order.
        /// </summary>
        private readonly List<IKnownEventSource> _knownEventSources = new List<IKnownEventSource>
        {
            AppProcMonEventSource.Instance,
            AppxDeploymentEventSource.Instance,
            NetworkEventSource.Instance,
            WlanEventSource.Instance
        };

        private readonly AutoResetEvent _hasEvent;
        private readonly ConcurrentQueue<Event> _eventQueue;
        private readonly Thread _eventNotifyThread;
        private bool _stopped;

        private EventPump()
        {
            _hasEvent = new AutoResetEvent(false);
            _eventQueue = new ConcurrentQueue<Event>();
            _eventNotifyThread = new Thread(EventNotifyThread)
            {
                IsBackground = true,
                Name = "EventNotify",
                Priority = ThreadPriority.AboveNormal
            };
        }

        public void Start()
        {
            _stopped = false;

            foreach (var eventSource in _knownEventSources)
            {
                eventSource.Start();
            }
            // A Thread can be started once only, so calling Start again after Stop throws
            // ThreadStateException.
            _eventNotifyThread.Start();
        }

        public void Stop()
        {
            foreach (var eventSource in _knownEventSources)
            {
                eventSource.Stop();
            }
            _stopped = true;
            // Setting the event after raising the flag wakes a waiting thread so it sees the stop;
            // Join waits at most 3 seconds, and as a background thread it does not keep the
            // process alive.
            _hasEvent.Set();
            if (_eventNotifyThread.IsAlive)
                _eventNotifyThread.Join(3000);
        }

        public void FireEvent(Event oneEvent)
        {
            // Events arriving after Stop are dropped.
            if (_stopped)
                return;

            _eventQueue.Enqueue(oneEvent);
            _hasEvent.Set();
        }

        private void EventNotifyThread()
        {
            while (true)
            {
                Event oneEvent;

                while (_eventQueue.TryDequeue(out oneEvent))
                {
                    // Handlers run one at a time on the notify thread, in the order events were
                    // queued.
                    EventTriggerd?.Invoke(this, oneEvent);
                }

                // The queue is drained before the stop check, so events queued before Stop are
                // still delivered.
                if (_stopped)
                    break;

                // wait for new event
                if (!_hasEvent.WaitOne()) break;
            }
        }

        private static readonly Lazy<EventPump> InstanceLazy = new Lazy<EventPump>(() => new EventPump());
    }
}
