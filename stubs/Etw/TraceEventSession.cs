// Stand-in for ETW (Microsoft.Diagnostics.Tracing.TraceEvent): a real-time session whose kernel Process provider
// reports process start and stop. Its host state is Linux itself: /proc is polled while Source.Process() runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public sealed class TraceEventSession : IDisposable
    {
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private ETWTraceEventSource _source;

        /// <summary>A real-time session (fileName null); its name is not kept.</summary>
        public TraceEventSession(string sessionName, string fileName) { }

        internal KernelTraceEventParser.Keywords KernelKeywords { get; private set; }

        internal WaitHandle Stopped => _stopped;

        /// <summary>Whether Dispose stops the session. Here the session lives in this process only, so Dispose always ends it.</summary>
        public bool StopOnDispose { get; set; }

        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags)
        {
            KernelKeywords |= flags;
            return true;
        }

        public ETWTraceEventSource Source => _source ?? (_source = new ETWTraceEventSource(this));

        /// <summary>Stops the session; Source.Process() returns. True when it was running.</summary>
        public bool Stop(bool noThrow = false)
        {
            if (_stopped.WaitOne(0)) return false;
            _stopped.Set();
            return true;
        }

        public void Dispose() { Stop(true); }
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    public class ETWTraceEventSource
    {
        private const int PollMilliseconds = 300;
        private readonly Session.TraceEventSession _session;

        internal ETWTraceEventSource(Session.TraceEventSession session)
        {
            _session = session;
            Kernel = new KernelTraceEventParser();
        }

        public KernelTraceEventParser Kernel { get; }

        /// <summary>Delivers events until the session stops. Processes running when it begins are not reported as
        /// started; a process that stops is reported with the command line it had when first seen.</summary>
        public bool Process()
        {
            var known = Snapshot(new Dictionary<int, string>());
            while (!_session.Stopped.WaitOne(PollMilliseconds))
            {
                if ((_session.KernelKeywords & KernelTraceEventParser.Keywords.Process) == 0) continue;
                var now = Snapshot(known);
                foreach (var started in now.Where(p => !known.ContainsKey(p.Key)))
                {
                    Kernel.RaiseStart(new ProcessTraceData(started.Key, started.Value));
                }
                foreach (var stopped in known.Where(p => !now.ContainsKey(p.Key)))
                {
                    Kernel.RaiseStop(new ProcessTraceData(stopped.Key, stopped.Value));
                }
                known = now;
            }
            return true;
        }

        /// <summary>pid -> command line of each process now; a pid seen before keeps the command line it had then.</summary>
        private static Dictionary<int, string> Snapshot(Dictionary<int, string> before)
        {
            var now = new Dictionary<int, string>();
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
                if (before.TryGetValue(pid, out var commandLine)) { now[pid] = commandLine; continue; }
                try { now[pid] = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').TrimEnd(' '); }
                catch (IOException) { } // gone meanwhile
                catch (UnauthorizedAccessException) { }
            }
            return now;
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords : long
        {
            Process = 0x1,
        }

        internal KernelTraceEventParser() { }

        public event Action<ProcessTraceData> ProcessStart;

        public event Action<ProcessTraceData> ProcessStop;

        internal void RaiseStart(ProcessTraceData data) => ProcessStart?.Invoke(data);

        internal void RaiseStop(ProcessTraceData data) => ProcessStop?.Invoke(data);
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public sealed class ProcessTraceData
    {
        internal ProcessTraceData(int processId, string commandLine)
        {
            ProcessID = processId;
            CommandLine = commandLine;
        }

        public int ProcessID { get; }

        public string CommandLine { get; }
    }
}
