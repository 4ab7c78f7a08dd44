/*
 * Serves the flip-to-boot contract by reading and writing one firmware variable through
 * FirmwareEnvironment. GetCapability reports whether the variable exists and its first byte, while
 * SetSettings, EnableFeature and DisableFeature write a single byte of 1 or 0. Every known command
 * returns a synchronous success response whose JSON payload carries the real outcome in an
 * ErrorCode setting, so callers must read that setting rather than the response's own ErrorCode.
 * SetFeature writes only after a read finds the variable. Exceptions are logged and leave that
 * setting at -255.
 */
using System;
using System.Linq;
using Evritra.ImController.Contracts.SystemManagement.FlipToBoot;
using Evritra.Vantage.Dependency;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.ContractHandler.UEFIHandler
{
    /// <summary>
    /// SystemManagement.FlipToBoot: the firmware's flip-to-boot switch, the UEFI variable FlipToBoot of the maker's
    /// vendor GUID (one byte, 1 on). A firmware without the variable has no flip to boot.
    /// </summary>
    public static class FTBResponder
    {
        public const string VariableName = "FlipToBoot";
        public const string VendorGuid = "{8a3c5e21-7f4b-4d9e-b2a6-e5d1c09f7b34}";

        public static Response HandleCommand(string command, string payload)
        {
            // These defaults describe success; only the unknown-command case overrides them.
            Response response = new Response();
            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = string.Empty;
            response.Type = ResponseType.SynchronousResponse;

            switch (command)
            {
                case ContractConstants.GetCapability:
                    response.Payload = GetCapability().ToJson();
                    break;
                case ContractConstants.SetSettings:
                    response.Payload = SetFeature(ParseEnabled(payload)).ToJson();
                    break;
                case ContractConstants.EnableFeature:
                    response.Payload = SetFeature(true).ToJson();
                    break;
                case ContractConstants.DisableFeature:
                    response.Payload = SetFeature(false).ToJson();
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }
            return response;
        }

        private static FTBSettingsResponse GetCapability()
        {
            FTBSettingsResponse settingsResponse = new FTBSettingsResponse();
            // -255 stays only when ReadVariable throws, and Supported and CurrentMode then stay 0.
            Setting errorCodeSetting = new Setting { Key = ContractConstants.ErrorCode, Value = "-255" };
            Setting supportedSetting = new Setting { Key = ContractConstants.Supported, Value = "0" };
            Setting currentSetting = new Setting { Key = ContractConstants.CurrentMode, Value = "0" };
            try
            {
                byte? value = ReadVariable();
                supportedSetting.Value = value.HasValue ? "1" : "0";
                // CurrentMode is the first byte in decimal, e.g. "1" when on; an absent variable
                // reads as "0".
                currentSetting.Value = (value ?? 0).ToString();
                errorCodeSetting.Value = "0";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("FTB:GetCapability exception " + e.Message);
            }
            // Settings are always added in the order ErrorCode, Supported, CurrentMode.
            settingsResponse.SettingList.Add(errorCodeSetting);
            settingsResponse.SettingList.Add(supportedSetting);
            settingsResponse.SettingList.Add(currentSetting);
            return settingsResponse;
        }

        /// <summary>ErrorCode 0 when written, -1 when the firmware has no flip to boot, -2 for settings without a valid Enabled.</summary>
        private static FTBSettingsResponse SetFeature(bool? enable)
        {
            FTBSettingsResponse settingsResponse = new FTBSettingsResponse();
            Setting errorCodeSetting = new Setting { Key = ContractConstants.ErrorCode, Value = "-255" };
            try
            {
                // A missing or unrecognised Enabled is checked first, so a bad request never
                // reaches the firmware; the read that follows ensures nothing is written where the
                // variable does not exist.
                if (enable == null)
                {
                    errorCodeSetting.Value = "-2";
                }
                else if (ReadVariable() == null)
                {
                    LogUtil.Logger.Warn("FTB:the firmware has no flip-to-boot variable");
                    errorCodeSetting.Value = "-1";
                }
                else
                {
                    // A false return from SetVariable reports -1, the same code as a firmware
                    // without the variable.
                    bool written = FirmwareEnvironment.SetVariable(VariableName, VendorGuid, new byte[] { (byte)(enable.Value ? 1 : 0) });
                    errorCodeSetting.Value = written ? "0" : "-1";
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("FTB:SetFeature exception " + e.Message);
            }
            settingsResponse.SettingList.Add(errorCodeSetting);
            return settingsResponse;
        }

        /// <summary>The first byte of the variable, or null when the firmware does not have it.</summary>
        private static byte? ReadVariable()
        {
            // Eight bytes leave room beyond the single byte that is used; only buffer[0] is
            // returned, and a size of 0 or less counts as absent.
            byte[] buffer = new byte[8];
            int size = FirmwareEnvironment.GetVariable(VariableName, VendorGuid, buffer);
            return size > 0 ? buffer[0] : (byte?)null;
        }

        /// <summary>The Enabled setting of an FTBSettingsRequest: "1"/"true" on, "0"/"false" off, else null.</summary>
        private static bool? ParseEnabled(string payload)
        {
            try
            {
                // The key match ignores case and skips null entries; if several Enabled settings
                // are sent, the first wins.
                Setting enabled = FTBSettingsRequest.FromJson(payload)?.SettingList?
                    .FirstOrDefault(s => s != null && string.Equals(s.Key, ContractConstants.Enabled, StringComparison.OrdinalIgnoreCase));
                // The value is trimmed and lowercased, so " TRUE " turns the feature on; anything
                // else, such as "yes" or no setting at all, falls through to null.
                switch (enabled?.Value?.Trim().ToLowerInvariant())
                {
                    case "1":
                    case "true":
                        return true;
                    case "0":
                    case "false":
                        return false;
                }
            }
            catch (Exception e)
            {
                // Unparseable JSON is logged and treated like a missing setting, so SetFeature
                // answers -2.
                LogUtil.Logger.Warn("FTB:settings not understood " + e.Message);
            }
            return null;
        }
    }
}
