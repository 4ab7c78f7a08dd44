/*
 * Defines the messages exchanged with clients: a Request names a contract and a command, and a
 * Response carries a result, progress or error. The other types are payload records for local
 * settings and IMC status. Each inherits Serialization, so it converts to and from JSON or XML.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// Payload is plain text, so a command's own arguments travel as a serialized string nested
    /// inside this object.
    /// </summary>
    public class Request : Serialization<Request>
    {
        public string Contract { get; set; }

        public string Command { get; set; }

        public string Payload { get; set; }
    }

    public class Response : Serialization<Response>
    {
        /// <summary>
        /// Carries the outcome code, with ErrorDesc describing it.
        /// </summary>
        public int ErrorCode { get; set; }

        public string ErrorDesc { get; set; }

        public string Payload { get; set; }

        /// <summary>
        /// Without a StringEnumConverter, Json.NET writes this enum as a number, so Progress
        /// becomes 1.
        /// </summary>
        public ResponseType Type { get; set; }

        public int Percentage { get; set; }
    }

    /// <summary>
    /// The numbers follow member order, so inserting a member shifts the value of every member
    /// after it.
    /// </summary>
    public enum ResponseType
    {
        Result,
        Progress,
        Serialized,
        Post,
        Exception,
        SynchronousResponse,
        Response
    }
}

namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    public class LocalSetting : Serialization<LocalSetting>
    {
        public string Component { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public string UserName { get; set; }
    }

    public class LocalSettings : Serialization<LocalSettings>
    {
        public Dictionary<string, string> AllSettings { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.Contract.Dependency
{
    public class ImcStatus : Serialization<ImcStatus>
    {
        public bool IsImcInstalled { get; set; }

        public bool IsImcRunning { get; set; }

        public string VantageSvcVersion { get; set; }
    }
}
