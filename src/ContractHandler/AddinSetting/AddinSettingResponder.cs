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
                var responsePayload = SerializeUtil.Serialization<LocalSetting>.FromJson(payload);
                switch (command)
                {
                    case "ReadSetting":
                        string readSettingValue = LocalSettingsDb.ReadSetting(responsePayload);
                        responsePayload.Value = readSettingValue;
                        res.Payload = responsePayload.ToJson();
                        break;

                    case "WriteSetting":
                        bool b = LocalSettingsDb.WriteSetting(responsePayload);
                        res.Payload = b.ToString();
                        break;

                    case "ReadAllSettings":
                        Dictionary<string, string> dic = LocalSettingsDb.ReadAllSettings(responsePayload);
                        var localSettings = new Evritra.VantageService.Utilities.Contract.LocalConfig.LocalSettings()
                        {
                            AllSettings = dic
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
                res.Payload = "exception:" + ex.Message;
            }
            return res;
        }
    }
}
