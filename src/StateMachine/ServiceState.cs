/*
 * Two enums: the states the service can be in, and the named triggers for moving between states.
 */
namespace Evritra.VantageService.StateMachine
{
    public enum ServiceState
    {
        /// <summary>
        /// ServingSMode is 0, so default(ServiceState) is ServingSMode, not Idle.
        /// </summary>
        ServingSMode,

        Idle,

        Busy,

        WaitingMaintain,

        Maintaining,

        Stoping
    }

    public enum ServiceStateTrigger
    {
        ServeInSMode,

        HandleRequest,

        Idle,

        Stop,

        Maintain
    }
}
