/*
 * Sends the two commands of the self-select settings contract to the shared agent and wraps each
 * result in a Response. An update writes through the agent, raises the filter data-source change,
 * and answers with {"result": bool}. A read answers with the serialized current config. Any other
 * command returns null.
 */
using Evritra.VantageService.ContractHandler.DeviceFilter;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect
{
    static class SelfSelectResponder
    {
        public const string Contract = "CustomerInfo.SelfSelect";
        public const string UpdateCommand = "Update-Config";
        public const string GetCommand = "Get-Config";


        public static Response HandleContract(string command, string payload)
        {
            switch (command)
            {
                case UpdateCommand:
                    var result = SelfSelectAgent.GetInstance().UpdateConfig(payload);
                    // Raised after every update, even when the result is false because nothing
                    // changed or the write failed.
                    FilterDataSource.RaiseDataSourceChanged();
                    return new Response()
                    {
                        Payload = new OperationResponse() { Result = result }.ToJson()
                    };
                case GetCommand:
                    return new Response()
                    {
                        Payload = SelfSelectAgent.GetInstance().GetConfig()?.ToJson()
                    };
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Serializes the update outcome under the single key "result".
        /// </summary>
        private class OperationResponse : Serialization<OperationResponse>
        {
            [Newtonsoft.Json.JsonProperty("result")]
            public object Result { get; set; }
        }
    }
}
