using System;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class SchedulerEventSource
    {
        private static readonly Lazy<SchedulerEventSource> InstanceLazy = new Lazy<SchedulerEventSource>(() => new SchedulerEventSource());

        public static SchedulerEventSource Instance => InstanceLazy.Value;

        public void Register(ScheduleSubArgs args)
        {
            throw new NotImplementedException("Evritra.Vantage.EventHub");
        }

        public void DeleteTask(ScheduleSubArgs args)
        {
            throw new NotImplementedException("Evritra.Vantage.EventHub");
        }

        public DateTime GetNextRuntime(string taskName)
        {
            throw new NotImplementedException("Evritra.Vantage.EventHub");
        }
    }

    internal class WlanEventSource : IKnownEventSource
    {
        private static readonly Lazy<WlanEventSource> InstanceLazy = new Lazy<WlanEventSource>(() => new WlanEventSource());

        public static WlanEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
