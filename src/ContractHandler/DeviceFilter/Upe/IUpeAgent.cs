/*
 * Asynchronous agent contract: register a device with an essential record, fetch the current
 * record, and expose its tags.
 */
using System.Threading.Tasks;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    internal interface IUpeAgent
    {
        string[] Tags { get; }

        Task<UpeEssential> HandleRegisterDeviceRequest(UpeEssential upeEssential);

        Task<UpeEssential> HandleGetUpeEssentialRequest();
    }
}
