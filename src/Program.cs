using Mono.Unix;
using Mono.Unix.Native;
using System;
using System.Threading;

namespace Evritra.VantageService
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var service = new VantageService();
            var started = args.Length > 0 ? service.Start(args[0]) : service.Start();
            if (!started)
            {
                service.Stop();
                return 1;
            }

            new Thread(() =>
            {
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
                service.Stop();
            }) { IsBackground = true, Name = "SignalWatcher" }.Start();

            service.Wait();
            // Returning from Main, Mono would wait for the end of every background thread, and a pool thread parked
            // in a timed wait can hold the exit for up to a minute; the process ends here instead.
            Environment.Exit(0);
            return 0;
        }
    }
}
