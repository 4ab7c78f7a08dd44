// Stand-in support: the background thread with which a watcher stand-in polls its host state until stopped.
using System;
using System.Threading;

namespace Evritra.Vantage.Stubs
{
    internal sealed class PollThread
    {
        private readonly object _gate = new object();
        private Thread _thread;
        private ManualResetEvent _stop;

        public bool IsRunning
        {
            get { lock (_gate) return _thread != null; }
        }

        /// <summary>Runs poll on a new thread, handing it the event that is set on Stop; nothing when already running.</summary>
        public void Start(string name, Action<ManualResetEvent> poll)
        {
            lock (_gate)
            {
                if (_thread != null) return;
                var stop = new ManualResetEvent(false);
                _stop = stop;
                _thread = new Thread(() => poll(stop)) { IsBackground = true, Name = name };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_gate)
            {
                if (_thread == null) return;
                _stop.Set();
                thread = _thread;
                _thread = null;
            }
            if (thread != Thread.CurrentThread) thread.Join();
        }
    }
}
