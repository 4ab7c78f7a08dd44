using System;
using DeviceInformation.Contracts.SystemInfomation.MachineInformation;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.SystemInfo
{
    public static class MachineInfoResponder
    {
        public static Response GetMachineInformation()
        {
            throw new NotImplementedException("SystemInformation.Machine");
        }

        public static MachineInformation GetMachineInformationImp()
        {
            throw new NotImplementedException("SystemInformation.Machine");
        }
    }
}
