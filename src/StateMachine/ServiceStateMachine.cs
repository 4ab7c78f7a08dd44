/*
 * Wraps a Stateless state machine that records what the service is doing: idle, busy with
 * requests, serving S mode, waiting for or in maintenance, or stopping. All reads and triggers go
 * through one reader-writer lock. It is a lazily created singleton shared by the RPC request path,
 * the update manager and service start and stop. Entering Maintaining raises MaintainState on a
 * pool thread, which is how the update manager learns it may install.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Stateless;

namespace Evritra.VantageService.StateMachine
{
    internal class ServiceStateMachine : IDisposable
    {
        private readonly StateMachine<ServiceState, ServiceStateTrigger> _serviceStateMachine;
        private static readonly  Lazy<ServiceStateMachine> InstanceLazy = new Lazy<ServiceStateMachine>(() => new ServiceStateMachine());

        private readonly ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public static ServiceStateMachine Instance => InstanceLazy.Value;

        private ServiceStateMachine()
        {
            _serviceStateMachine = new StateMachine<ServiceState, ServiceStateTrigger>(ServiceState.Idle);
            // Stoping gets no permitted triggers, so once entered it is final. ServingSMode is
            // never configured, so no trigger leaves it either.
            _serviceStateMachine.Configure(ServiceState.Stoping);

            _serviceStateMachine.Configure(ServiceState.Idle)
                .Permit(ServiceStateTrigger.ServeInSMode, ServiceState.ServingSMode)
                .Permit(ServiceStateTrigger.HandleRequest, ServiceState.Busy)
                .Permit(ServiceStateTrigger.Maintain, ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stoping);

            _serviceStateMachine.Configure(ServiceState.Busy)
                .Permit(ServiceStateTrigger.Idle, ServiceState.Idle)
                .Permit(ServiceStateTrigger.Maintain, ServiceState.WaitingMaintain)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stoping);

            // A Stop while waiting for maintenance still goes to Maintaining. The entry action and
            // its handlers therefore run before a later Stop can reach Stoping.
            _serviceStateMachine.Configure(ServiceState.WaitingMaintain)
                .Permit(ServiceStateTrigger.Idle, ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Maintaining);

            _serviceStateMachine.Configure(ServiceState.Maintaining)
                .Permit(ServiceStateTrigger.Stop, ServiceState.Stoping)
                .OnEntry(OnMaintainState);
        }

        public ServiceState State
        {
            get
            {
                _readerWriterLockSlim.EnterReadLock();
                using (new DisposeAction(()=> _readerWriterLockSlim.ExitReadLock()))
                    return _serviceStateMachine.State;
            }
        }

        /// <summary>
        /// Checks CanFire first, so an unpermitted trigger returns false instead of throwing; for
        /// example, HandleRequest in Maintaining leaves the state unchanged and returns false. The
        /// check and the transition share one write lock, so no other Fire can change the state
        /// between them.
        /// </summary>
        public bool Fire(ServiceStateTrigger trigger)
        {
            _readerWriterLockSlim.EnterWriteLock();
            using (new DisposeAction(()=> _readerWriterLockSlim.ExitWriteLock()))
            {
                if (!_serviceStateMachine.CanFire(trigger))
                {
                    return false;
                }
                _serviceStateMachine.Fire(trigger);
                return true;
            }
        }

        public void Dispose()
        {
            _readerWriterLockSlim.Dispose();
        }

        public event EventHandler MaintainState;
        protected virtual void OnMaintainState()
        {
            // Entry actions run inside Fire while the write lock is held. Handlers are invoked on
            // the thread pool instead, so they run after or alongside Fire's return rather than
            // under that lock.
            Task.Run(() => MaintainState?.Invoke(this, EventArgs.Empty));
        }
    }
}
