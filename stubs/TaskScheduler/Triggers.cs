// Stand-in for Task Scheduler (Microsoft.Win32.TaskScheduler): the time and daily triggers, and when each next fires.
// A StartBoundary in UTC is taken as that moment in local time; one unspecified or local is local wall-clock time.
using System;
using System.Collections.Generic;

namespace Microsoft.Win32.TaskScheduler
{
    public abstract class Trigger
    {
        /// <summary>When the trigger is first active; by default the moment it was made (to the second).</summary>
        public DateTime StartBoundary { get; set; } = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);

        /// <summary>The first run after now, or DateTime.MinValue when it will not run again.</summary>
        internal abstract DateTime NextRun(DateTime now);

        internal DateTime LocalStart => StartBoundary.Kind == DateTimeKind.Utc ? StartBoundary.ToLocalTime() : StartBoundary;
    }

    /// <summary>Runs once, at StartBoundary.</summary>
    public sealed class TimeTrigger : Trigger
    {
        public TimeTrigger(DateTime startBoundary) { StartBoundary = startBoundary; }

        internal override DateTime NextRun(DateTime now) => LocalStart > now ? LocalStart : DateTime.MinValue;
    }

    /// <summary>Runs at StartBoundary's time of day, every DaysInterval days from StartBoundary.</summary>
    public sealed class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1) { DaysInterval = daysInterval; }

        public short DaysInterval { get; }

        internal override DateTime NextRun(DateTime now)
        {
            var start = LocalStart;
            if (start > now) return start;
            var interval = Math.Max((int)DaysInterval, 1);
            var periods = (long)Math.Floor((now - start).TotalDays / interval) + 1;
            return start.AddDays(periods * interval);
        }
    }

    public sealed class TriggerCollection
    {
        internal readonly List<Trigger> Items = new List<Trigger>();

        internal TriggerCollection() { }

        public TTrigger Add<TTrigger>(TTrigger trigger) where TTrigger : Trigger
        {
            Items.Add(trigger);
            return trigger;
        }
    }
}
