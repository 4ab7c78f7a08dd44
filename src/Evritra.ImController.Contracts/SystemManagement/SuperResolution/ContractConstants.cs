/*
 * Collects the string constants for the SystemManagement.SuperResolution contract in one place.
 * These are its command names, including starting and stopping the EC monitor and the ECEvent
 * name, plus the key strings, so that senders and responders match on identical names.
 */
namespace Evritra.ImController.Contracts.SystemManagement.SuperResolution
{
    public class ContractConstants
    {
        public const string ContractName = "SystemManagement.SuperResolution";
        public const string GetCapability = "Get-Capability";
        public const string SetSettings = "Set-Settings";
        public const string EnableFeature = "Enable-Feature";
        public const string DisableFeature = "Disable-Feature";
        public const string StartECMonitor = "StartECMonitor";
        public const string StopECMonitor = "StopECMonitor";
        public const string ECEvent = "ECEvent";
        public const string ErrorCode = "ErrorCode";
        public const string Supported = "Supported";
        public const string CurrentMode = "CurrentMode";
        public const string Enabled = "Enabled";
    }
}
