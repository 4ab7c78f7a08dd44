/*
 * Turns kernel process start and stop trace events into AppProcessMonitor events on the shared
 * event pump. The singleton's constructor enables the process keyword on a real-time trace session
 * and hooks both callbacks. Start then runs the session's blocking Process loop on a background
 * thread until Stop halts the session. A start records the process's package family name by
 * process ID when one resolves, and the matching stop removes and reports that name, so both
 * events for a packaged app carry the same family name.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class AppProcMonEventSource : IKnownEventSource, IDisposable
    {
        private static readonly Lazy<AppProcMonEventSource> InstanceLazy =  new Lazy<AppProcMonEventSource>(() => new AppProcMonEventSource());
        /// <summary>
        /// Maps process ID to package family name for packaged processes seen starting. Entries are
        /// removed on stop, so the map holds only live packaged processes observed since tracing
        /// began.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> _uwpProcMap = new ConcurrentDictionary<uint, string>();
        private readonly Thread _traceThread;
        private readonly TraceEventSession _session = new TraceEventSession("ObserveProcs", null);

        public static AppProcMonEventSource Instance => InstanceLazy.Value;

        private AppProcMonEventSource()
        {
            try
            {
                // Makes disposing the session also stop the named kernel trace session instead of
                // leaving it running.
                _session.StopOnDispose = true;
                _session.EnableKernelProvider(KernelTraceEventParser.Keywords.Process);

                _session.Source.Kernel.ProcessStart += data => { FireAppProcMonEvent(data, ProcMonitorTrigger.Started); };
                _session.Source.Kernel.ProcessStop += data => { FireAppProcMonEvent(data, ProcMonitorTrigger.Stopped); };
            }
            catch (Exception e) { LogUtil.Logger.Warn(e.Message); }

            _traceThread = new Thread(() =>
            {
                // Blocks this thread and dispatches the start and stop callbacks until the session
                // is stopped.
                _session.Source.Process();
            })
            { IsBackground = true, Name = "ObserveProcess" };
        }

        private void FireAppProcMonEvent(ProcessTraceData data, ProcMonitorTrigger trigger)
        {
            try
            {
                string pfn = null;
                uint pid = (uint)data.ProcessID;
                var appFullPath = data.CommandLine;

                // On start the name is looked up while the process is live. On stop it can only
                // come from the map, so a process that started before tracing began, or that has
                // no package, reports a null name.
                if (trigger == ProcMonitorTrigger.Started)
                {
                    pfn = VersionUtil.UapAppModel.GetPackageFamilyName(pid);
                    if (pfn != null) { _uwpProcMap[pid] = pfn; }
                }
                else if (_uwpProcMap.ContainsKey(pid)) { _uwpProcMap.TryRemove(pid, out pfn); }

                var eventArg = new ProcessMonitorEventArgs
                {
                    AppxPfn = pfn,
                    ProcessFullPath = appFullPath,
                    Trigger = trigger
                };

                var ev = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
                {
                    Name = KnownEvents.AppProcessMonitor.ToString(),
                    EventArgs = eventArg.ToJson()
                };

                EventPump.Instance.FireEvent(ev);
            }
            catch (Exception)
            {
                LogUtil.Logger.Error("AppUsageMonitor: Exception in FireAppProcMonEvent");
            }
        }

        public void Dispose() { _session.Dispose(); }

        public void Start()
        {
            try
            {
                _traceThread.Start();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Not Able to Start Processor Watch " + e.Message);
            }
        }

        public void Stop()
        {
            try
            {
                _session.Stop(true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Not Able to Stop Processor Watch " + e.Message);
            }
        }
    }
}
