/*
 * Routes commands of one contract to the IUpeAgent from the service locator and wraps the outcome
 * in a Response. Each handler blocks on the agent's task through Result, then returns error code 0
 * with the essential as JSON, or -1 with an empty payload when the agent gives null. Commands
 * other than RegisterDevice and GetUpeEssiential return null.
 */
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe
{
    internal class UpeResponder
    {
        public const string Contract = "VantageService.UPE";
        private const string RegisterDevice = "RegisterDevice";
        private const string GetUpeEssiential = "GetUpeEssiential";
        private const string GetUpeBaseUrl = "GetUpeBaseUrl";

        public static Response HandleContract(string command, string payload)
        {
            switch (command)
            {
                case RegisterDevice:
                    return HandleRegisterDevice(payload);
                case GetUpeEssiential:
                    return HandleGetUpeEssiential();
                default:
                    return null;
            }
        }

        private static Response HandleRegisterDevice(string payLoad)
        {
            Response response = null;
            var agent = VantageSvcBootStraper.Locator.GetInstance<IUpeAgent>();
            // Only anonUserId, apiKey and deviceId are filled from JSON, since the other members
            // are ignored or get-only; SafeRegisterDevice compares these three against the current
            // essential.
            var upeEssential = Utilities.SerializeUtil.Serialization<UpeEssential>.FromJson(payLoad);

            // Result blocks the calling thread until registration and its network call finish.
            var ret = agent.HandleRegisterDeviceRequest(upeEssential).Result;
            // Null means registration was attempted and failed.
            if (ret != null)
            {
                response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "success",
                    Payload = ret.ToJson()
                };
            }
            else
            {
                response = new Response()
                {
                    ErrorCode = -1,
                    ErrorDesc = "Can't register device",
                    Payload = ""
                };
            }

            return response;
        }

        private static Response HandleGetUpeEssiential()
        {
            Response response = null;
            var agent = VantageSvcBootStraper.Locator.GetInstance<IUpeAgent>();

            // Blocks as above; the agent may register the device when no usable essential exists.
            var ret = agent.HandleGetUpeEssentialRequest().Result;
            if (ret != null)
            {
                response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "success",
                    Payload = ret.ToJson()
                };
            }
            else
            {
                response = new Response()
                {
                    ErrorCode = -1,
                    ErrorDesc = "Can't get upe essential",
                    Payload = ""
                };
            }

            return response;
        }
    }
}
