/*
 * Dispatches a settings command to LocalSettingsDb and wraps the outcome in a Post Response that
 * starts out as success with ErrorCode 0. The payload is parsed into a LocalSetting before the
 * command is examined, so every command needs a parseable payload, including an unknown one. An
 * unknown command returns the untouched success response with an empty payload.
 */
using Evritra.VantageService.LocalSettings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using System;
using System.Collections.Generic;

namespace Evritra.VantageService.ContractHandler.AddinSetting
{
    public class AddinSettingResponder
    {
        public static Response HandleCommand(string command, string payload)
        {
            Response res = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Post,
            };

            try
            {
                // A parse or database exception goes to the catch below. The catch turns the
                // response into error 498 and puts the message into both ErrorDesc and Payload.
                var setting = SerializeUtil.Serialization<LocalSetting>.FromJson(payload);
                switch (command)
                {
                    case "ReadSetting":
                        setting.Value = LocalSettingsDb.ReadSetting(setting);
                        res.Payload = setting.ToJson();
                        break;

                    case "WriteSetting":
                        res.Payload = LocalSettingsDb.WriteSetting(setting).ToString();
                        break;

                    // The parsed setting is passed as the query argument. The results are wrapped
                    // in a LocalSettings object so the payload is a single JSON document.
                    case "ReadAllSettings":
                        var localSettings = new Evritra.VantageService.Utilities.Contract.LocalConfig.LocalSettings()
                        {
                            AllSettings = LocalSettingsDb.ReadAllSettings(setting)
                        };
                        res.Payload = localSettings.ToJson();
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                res.ErrorCode = 498;
                res.ErrorDesc = ex.Message;
                res.Payload = "exception:" + ex.Message;
            }
            return res;
        }
    }
}
