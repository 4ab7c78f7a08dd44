/*
 * Builds the add-in machine information from the same DeviceInfoResponder helpers that
 * Get-MachineInfo uses, without the memory modules, and returns it as a JSON payload.
 */
using DeviceInformation.Contracts.SystemInfomation.MachineInformation;
using Evritra.VantageService.ContractHandler.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.SystemInfo
{
    /// <summary>
    /// SystemInformation.Machine / Get-MachineInformation: the machine's information for add-ins.
    /// </summary>
    public static class MachineInfoResponder
    {
        public static Response GetMachineInformation()
        {
            return new Response { Payload = GetMachineInformationImp().ToJson(), Type = ResponseType.SynchronousResponse };
        }

        /// <summary>
        /// Public so callers can take the object itself rather than its JSON.
        /// </summary>
        public static MachineInformation GetMachineInformationImp()
        {
            return new MachineInformation
            {
                DeviceId = DeviceInfoResponder.GenerateDeviceId(),
                Bios = DeviceInfoResponder.GetBiosInfo(),
                Cpu = DeviceInfoResponder.GetCpuInfo(),
                Os = DeviceInfoResponder.GetOsInfo()
            };
        }
    }
}
