using System;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace DeviceInformation.OS
{
    public interface IWindowsInfo
    {
        bool IsSMode { get; }

        bool IsEnterpriseDomain { get; }

        string PreloadSignature { get; }

        string OsFullVersion { get; }

        string OsBitness { get; }

        string CurrentGeo { get; }

        string CurrentLocale { get; }
    }

    /// <summary>
    /// Windows' own description of itself, read where Windows keeps it.
    /// </summary>
    public class WindowsInfo : IWindowsInfo
    {
        private const string CiPolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Policy";
        private readonly IRegistryQuery _registry = new RegistryHelper();

        /// <summary>
        /// Windows in S mode requires signed code by SKU policy.
        /// </summary>
        public bool IsSMode => _registry.QueryValue(CiPolicyKey, "SkuPolicyRequired", true) == "1";

        public bool IsEnterpriseDomain => throw new NotImplementedException("Utilities.DeviceFilter");

        public string PreloadSignature => throw new NotImplementedException("Utilities.DeviceFilter");

        public string OsFullVersion => throw new NotImplementedException("Utilities.DeviceFilter");

        public string OsBitness => throw new NotImplementedException("Utilities.DeviceFilter");

        public string CurrentGeo => throw new NotImplementedException("Utilities.DeviceFilter");

        public string CurrentLocale => throw new NotImplementedException("Utilities.DeviceFilter");
    }
}

namespace DeviceInformation.Smbios
{
    public interface ISmbInfo
    {
        string Family { get; }

        string Enclosure { get; }

        object Brand { get; }

        string SubBrand { get; }

        string Manufacturer { get; }

        string MTM { get; }
    }

    public interface IProcessor
    {
        ProcessorInfo ProcessorInfo { get; }
    }

    public class ProcessorInfo
    {
        public string Name { get; set; }

        public string ProcessorType { get; set; }
    }

    public class SmbInfo : ISmbInfo
    {
        public string Family => throw new NotImplementedException("Utilities.DeviceFilter");

        public string Enclosure => throw new NotImplementedException("Utilities.DeviceFilter");

        public object Brand => throw new NotImplementedException("Utilities.DeviceFilter");

        public string SubBrand => throw new NotImplementedException("Utilities.DeviceFilter");

        public string Manufacturer => throw new NotImplementedException("Utilities.DeviceFilter");

        public string MTM => throw new NotImplementedException("Utilities.DeviceFilter");
    }

    public class Processor : IProcessor
    {
        public ProcessorInfo ProcessorInfo => throw new NotImplementedException("Utilities.DeviceFilter");
    }
}

namespace DeviceInformation.Contracts.SystemInfomation.MachineInformation
{
    public class MachineInformation : Evritra.VantageService.Utilities.SerializeUtil.Serialization<MachineInformation>
    {
    }
}
