using System;
using DeviceInformation.Contracts.SystemInfomation.MachineInformation;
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

namespace Evritra.VantageService.ContractHandler.RegistryQuery
{
    public static class RegistryQueryResponsder
    {
        public static Response RequestKeyChildren(string payload)
        {
            throw new NotImplementedException("SystemUtilities.Registry");
        }
    }
}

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

namespace Evritra.VantageService.ContractHandler.UEFIHandler
{
    public static class FTBResponder
    {
        public static Response HandleCommand(string command, string payload)
        {
            throw new NotImplementedException("SystemManagement.FlipToBoot");
        }
    }
}

namespace Evritra.ImController.Contracts
{
    public static class ImcContractConverter
    {
        public static string GetRequestDataType(string contract, string command)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string GetResponseDataType(string contract, string command)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string GetIntermideatResponseDataType(string contract, string command, string responseData)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string ConvertJsonToXml(string dataType, string json)
        {
            throw new NotImplementedException("ImController forwarding");
        }

        public static string ConvertXmlToJson(string dataType, string xml)
        {
            throw new NotImplementedException("ImController forwarding");
        }
    }
}
