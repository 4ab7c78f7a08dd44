// Stand-in for WMI (System.Management): event queries and ManagementEventWatcher. Two event classes are played:
// Win32_ProcessStartTrace, one event per process that Linux starts (polled from /proc), and EVRITRA_SR_EVENT, the
// EC's event, raised whenever the EVRITRA_SR_DATA instances of the watcher's namespace in wmi.json change.
using System.Collections.Generic;
using Evritra.Vantage.Stubs;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }

        public ManagementBaseObject NewEvent { get; }
    }

    public class EventQuery
    {
        public EventQuery(string query) { QueryString = query; }

        internal string QueryString { get; }
    }

    public class WqlEventQuery : EventQuery
    {
        /// <summary>A WQL event query (SELECT ...).</summary>
        public WqlEventQuery(string query) : base(query) { }
    }

    public class ManagementEventWatcher
    {
        private const int PollMilliseconds = 500;
        private const string ProcessStartTrace = "Win32_ProcessStartTrace";
        private const string EcEvent = "EVRITRA_SR_EVENT";
        private const string EcData = "EVRITRA_SR_DATA";

        private readonly string _namespace;
        private readonly EventQuery _query;
        private readonly PollThread _poller = new PollThread();

        public ManagementEventWatcher(EventQuery query) : this(null, query) { }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            _namespace = WmiRepository.NormalizeNamespace(scope?.Path);
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>Starts delivering events; an event class the host does not provide throws ManagementException("Invalid class").</summary>
        public void Start()
        {
            if (_poller.IsRunning) return;
            var eventClass = WmiRepository.ClassOfQuery(_query?.QueryString);
            Func<IEnumerable<ManagementBaseObject>> poll;
            if (string.Equals(eventClass, ProcessStartTrace, StringComparison.OrdinalIgnoreCase))
            {
                poll = ProcessStarts();
            }
            else if (string.Equals(eventClass, EcEvent, StringComparison.OrdinalIgnoreCase)
                     && WmiRepository.FindClass(WmiRepository.Load(), _namespace, EcData) != null)
            {
                poll = EcStateChanges();
            }
            else
            {
                throw new ManagementException("Invalid class");
            }

            _poller.Start("WMI event watcher", stop => Run(poll, stop));
        }

        public void Stop() { _poller.Stop(); }

        private void Run(Func<IEnumerable<ManagementBaseObject>> poll, ManualResetEvent stop)
        {
            while (!stop.WaitOne(PollMilliseconds))
            {
                List<ManagementBaseObject> events;
                try { events = poll().ToList(); }
                catch (Exception) { continue; } // a state file caught mid-write, a process gone while read: next round
                foreach (var e in events)
                {
                    if (stop.WaitOne(0)) return;
                    try { EventArrived?.Invoke(this, new EventArrivedEventArgs(e)); }
                    catch (Exception) { } // a subscriber's failure does not end the subscription
                }
            }
        }

        /// <summary>Win32_ProcessStartTrace: ProcessID (uint) and ProcessName (image name, e.g. "sleep.exe") of each new process.</summary>
        private static Func<IEnumerable<ManagementBaseObject>> ProcessStarts()
        {
            var known = new HashSet<int>(Pids());
            return () =>
            {
                var now = Pids().ToList();
                var started = new List<ManagementBaseObject>();
                foreach (var pid in now.Where(p => !known.Contains(p)))
                {
                    var name = ImageName(pid);
                    if (name == null) continue;
                    var e = new ManagementBaseObject();
                    e["ProcessID"] = (uint)pid;
                    e["ProcessName"] = name;
                    started.Add(e);
                }
                known = new HashSet<int>(now);
                return started;
            };
        }

        /// <summary>EVRITRA_SR_EVENT: one event whenever the EVRITRA_SR_DATA instances differ from the last poll.</summary>
        private Func<IEnumerable<ManagementBaseObject>> EcStateChanges()
        {
            JToken last = WmiRepository.FindClass(WmiRepository.Load(), _namespace, EcData);
            return () =>
            {
                JToken current = WmiRepository.FindClass(WmiRepository.Load(), _namespace, EcData);
                if (JToken.DeepEquals(last, current)) return Enumerable.Empty<ManagementBaseObject>();
                last = current;
                return new[] { new ManagementBaseObject() };
            };
        }

        private static IEnumerable<int> Pids()
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (int.TryParse(Path.GetFileName(dir), out var pid)) yield return pid;
            }
        }

        /// <summary>The executable's name as Windows reports it: /proc/PID/comm, ".exe" added when it has no extension.
        /// comm holds at most 15 characters; when it is cut, the name of argv[0] that it begins is taken.</summary>
        private static string ImageName(int pid)
        {
            string name;
            try { name = File.ReadAllText($"/proc/{pid}/comm").TrimEnd('\n'); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            if (name.Length == 15)
            {
                try
                {
                    var argv0 = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0')[0];
                    var full = argv0.Substring(argv0.LastIndexOf('/') + 1);
                    if (full.StartsWith(name, StringComparison.Ordinal)) name = full;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return Path.GetExtension(name).Length == 0 ? name + ".exe" : name;
        }
    }
}
