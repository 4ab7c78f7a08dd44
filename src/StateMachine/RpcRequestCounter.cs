using System;
using System.Threading;
using Evritra.VantageService.StateMachine;

namespace Evritra.VantageService.StateMachine
{
    internal class RpcRequestCounter : IDisposable
    {
        public static int RequestingCount = 0;
        public RpcRequestCounter()
        {
            Interlocked.Add(ref RequestingCount, 1);
            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.HandleRequest);
        }

        public void Dispose()
        {
            Interlocked.Add(ref RequestingCount, -1);
            if(UwpClientHelper.AllClientsExited() && RequestingCount==0)
                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Idle);
        }
    }
}
