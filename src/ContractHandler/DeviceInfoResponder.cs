using System;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.DeviceInfo
{
    public static class DeviceInfoResponder
    {
        public static Response HandleCommand(string command, string payload)
        {
            throw new NotImplementedException("VantageService.DeviceInfo");
        }

        public static string GenerateDeviceId()
        {
            throw new NotImplementedException("VantageService.DeviceInfo");
        }
    }
}
