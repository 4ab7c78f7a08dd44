/*
 * Serializable exception that carries a caller-supplied error code in HResult along with its
 * message.
 */
namespace Evritra.VantageService.ContractHandler.EventPump
{
    using System;

    [Serializable]
    internal class EventSubscribeException : Exception
    {
        public EventSubscribeException(int errorCode, string message) : base(message)
        {
            HResult = errorCode;
        }
    }
}
