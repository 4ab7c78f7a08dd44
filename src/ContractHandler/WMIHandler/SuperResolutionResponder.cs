/*
 * Turns three string commands into synchronous responses for the super resolution feature, backed
 * by the shared SuperResolutionAgent. Get-Capability reports support and the stored flag;
 * Enable-Feature and Disable-Feature save the flag and then start or stop the player and EC
 * monitors. The outer ErrorCode reports only whether the command was known; the result of the work
 * itself goes in an ErrorCode setting inside the payload.
 */
using Evritra.VantageService.Utilities.Contract;
using System;
using Evritra.VantageService.Utilities.LogUtil;
using System.Management;
using Newtonsoft.Json;
using Evritra.ImController.Contracts.SystemManagement.SuperResolution;

namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    public class SuperResolutionResponder
    {
        /// <summary>
        /// Known commands keep outer ErrorCode 0 even when the agent work fails. Any other command
        /// gets 404 and an empty payload.
        /// </summary>
        public static Evritra.VantageService.Utilities.Contract.Response HandleCommand(string command, string payload)
        {
            Response response = new Response();
            response.ErrorCode = 0;
            response.ErrorDesc = "Succeed";
            response.Payload = string.Empty;
            response.Type = Utilities.Contract.ResponseType.SynchronousResponse;
            
            switch (command)
            {
                case "Get-Capability":
                    response.Payload = GetCapability().ToJson();
                    break;
                case "Enable-Feature":
                    response.Payload = EnableFeature().ToJson();
                    break;
                case "Disable-Feature":
                    response.Payload = DisableFeature().ToJson();
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }
            return response;
        }

        /// <summary>
        /// Settings start at ErrorCode "-255" and the other two at "0". If GetInstance or a check
        /// throws, those defaults are what get returned. The three settings are always added in the
        /// same order.
        /// </summary>
        private static SRSettingsResponse GetCapability()
        {
            SRSettingsResponse sRSettingsResponse = new SRSettingsResponse();
            Setting errorCodeSetting = new Setting { Key = "ErrorCode", Value = "-255" };
            Setting supportedSetting = new Setting { Key = "Supported", Value = "0" };
            Setting currentSetting = new Setting { Key = "CurrentMode", Value = "0" };

            try
            {
                var agent = SuperResolutionAgent.GetInstance();
                supportedSetting.Value = agent.GetLocalIsSupported() ? "1" : "0";
                currentSetting.Value = agent.GetFeatureState() ? "1" : "0";
                errorCodeSetting.Value = "0";
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("SR:SuperResolutionResponder GetCapability exception " + e.Message);
            }

            sRSettingsResponse.SettingList.Add(errorCodeSetting);
            sRSettingsResponse.SettingList.Add(supportedSetting);
            sRSettingsResponse.SettingList.Add(currentSetting);

            return sRSettingsResponse;
        }

        private static SRSettingsResponse EnableFeature()
        {
            return SetFeatureSettings(true);
        }

        private static SRSettingsResponse DisableFeature()
        {
            return SetFeatureSettings(false);
        }

        /// <summary>
        /// Payload ErrorCode is "0" when the flag was saved and the monitors changed, "-1" when
        /// saving failed, and "-255" when an exception was thrown. Enabling restarts player
        /// monitoring and re-checks at once; disabling stops both monitors, which also switches the
        /// feature off.
        /// </summary>
        private static SRSettingsResponse SetFeatureSettings(bool enable)
        {
            SRSettingsResponse sRSettingsResponse = new SRSettingsResponse();
            Setting errorCodeSetting = new Setting { Key = "ErrorCode", Value = "-255" };
            try
            {
                var agent = SuperResolutionAgent.GetInstance();
                if (agent.SetFeatureState(enable))
                {
                    if (enable)
                    {
                        agent.StartPlayerMonitor();
                        agent.CheckSRStatus();
                    }
                    else
                    {
                        agent.StopPlayerMonitor();
                        agent.StopECMonitor();
                    }
                    errorCodeSetting.Value = "0";
                }
                else
                {
                    errorCodeSetting.Value = "-1";
                }
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("SR:SuperResolutionResponder SetFeatureSettings error: " + e.Message);
            }
            sRSettingsResponse.SettingList.Add(errorCodeSetting);
            return sRSettingsResponse;
        }
        

    }
}
