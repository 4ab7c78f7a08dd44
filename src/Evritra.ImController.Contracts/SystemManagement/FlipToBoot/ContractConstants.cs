/*
 * Collects the string constants for the SystemManagement.FlipToBoot contract in one place, so that
 * senders and responders match on identical contract, command and key names. Changing a value
 * changes the name on the wire.
 */
namespace Evritra.ImController.Contracts.SystemManagement.FlipToBoot
{
    public class ContractConstants
    {
        public const string ContractName = "SystemManagement.FlipToBoot";
        public const string GetCapability = "Get-Capability";
        public const string SetSettings = "Set-Settings";
        public const string EnableFeature = "Enable-Feature";
        public const string DisableFeature = "Disable-Feature";
        public const string Enabled = "Enabled";
        public const string ErrorCode = "ErrorCode";
        public const string CurrentMode = "CurrentMode";
        public const string Supported = "Supported";
    }
}
