/*
 * Dispatches device-filter contract commands by name to one of four handlers, each of which builds
 * a Response from the JSON payload. calc and eval both parse the payload as a JSON logic
 * expression and evaluate it against a new FilterDataSource: calc returns the raw result, and eval
 * reduces it to a boolean with IsTruthy. setUserTags deserializes a tag map and writes it through
 * VantageTagAgent, and getUserTags reads the stored tags back through a FilterDataSource. A
 * command that matches no case returns null instead of a Response.
 */
using System.Collections.Generic;
using Evritra.JsonLogic.Engine;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ContractHandler.DeviceFilter
{
    static class DeviceFilterResponder
    {
        public const string Contract = "Utilities.DeviceFilter";

        private const string CalcCommand = "calc";
        private const string EvalCommand = "eval";
        private const string SetUserTags = "setUserTags";
        private const string GetUserTags = "getUserTags";

        /// <summary>
        /// The null return is the only sign that the command name was not recognised. Names are
        /// matched exactly and case-sensitively.
        /// </summary>
        public static Response HandleContract(string command, string payload)
        {
            switch (command)
            {
                case EvalCommand:
                    return HandleEvalCommand(payload);
                case CalcCommand:
                    return HandleCalcCommand(payload);
                case SetUserTags:
                    return HandleSetUserTagsCommand(payload);
                case GetUserTags:
                    return HandleGetUserTagsCommand(payload);
            }
            return null;
        }

        private static Response HandleGetUserTagsCommand(string payload)
        {
            // The payload is ignored. The new data source reads the user tag key on first access,
            // so tags written by an earlier setUserTags call are returned here.
            var dataSource = new FilterDataSource();
            var userTags = new UserTags() { Tags = dataSource.UserTags };
            return new Response() { Payload = userTags.ToJson() };
        }

        private static Response HandleSetUserTagsCommand(string payload)
        {
            // If the payload has no "tags" object, nothing is written but an empty Response is
            // still returned. For example, {"tags":{"a":"1"}} stores a=1, while {} stores nothing.
            var userTags = Serialization<UserTags>.FromJson(payload);
            if (userTags?.Tags != null)
            {
                VantageTagAgent.SetUserTags(userTags.Tags);
            }
            return new Response();
        }

        private static Response HandleCalcCommand(string payload)
        {
            // Malformed JSON makes JToken.Parse throw, and the exception is not caught here.
            var jsonLogic = JToken.Parse(payload);
            var dataSource = new FilterDataSource();
            var result = new LogicProcessor().Evaluate(jsonLogic, dataSource);
            var devFilterResponse = new DevFilterResponse() { Result = result };
            return new Response() { Payload = devFilterResponse.ToJson() };
        }

        private static Response HandleEvalCommand(string payload)
        {
            var jsonLogic = JToken.Parse(payload);
            var dataSource = new FilterDataSource();
            var result = new LogicProcessor().Evaluate(jsonLogic, dataSource);
            // This line is the only difference from calc: any result becomes true or false under
            // the engine's truthiness rules.
            var devFilterResponse = new DevFilterResponse() { Result = result.IsTruthy() };
            return new Response() { Payload = devFilterResponse.ToJson() };
        }

        internal class UserTags : Serialization<UserTags>
        {
            [JsonProperty("tags")]
            public Dictionary<string, string> Tags { get; set; }
        }

        /// <summary>
        /// The result is serialized under "result", so calc yields {"result": &lt;value&gt;} and
        /// eval yields {"result": true} or {"result": false}.
        /// </summary>
        private class DevFilterResponse : Serialization<DevFilterResponse>
        {
            [JsonProperty("result")]
            public object Result { get; set; }
        }
    }
}
