using System;
using System.Threading;
using Evritra.VantageService.StateMachine;

namespace Evritra.VantageService.StateMachine
{
    internal class RpcRequestCounter : IDisposable
    {
        public static int RequestingCount = 0;
        // a request's count and the state it fires change together, so that no Idle follows a request that has just started
        private static readonly object Locker = new object();
        public RpcRequestCounter()
        {
            lock (Locker)
            {
                Interlocked.Add(ref RequestingCount, 1);
                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.HandleRequest);
            }
        }

        public void Dispose()
        {
            lock (Locker)
            {
                Interlocked.Add(ref RequestingCount, -1);
                // Idle fires only when no request is running and no client is still connected.
                // Either one alone keeps the service out of Idle.
                if(UwpClientHelper.AllClientsExited() && RequestingCount==0)
                    ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Idle);
            }
        }
    }
}
