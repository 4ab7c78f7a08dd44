/*
 * Answers a registry query with the subkey names of one key, passing the payload's KeyPath to the
 * registry helper and serializing the names into the payload.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ContractHandler.RegistryQuery
{
    /// <summary>
    /// SystemUtilities.Registry / Get-KeyChildren: the names of a key's subkeys.
    /// </summary>
    public static class RegistryQueryResponsder
    {
        /// <summary>
        /// Payload {"KeyPath": "HKLM\\SOFTWARE\\..."}; answers {"KeyChildren": [...]}, or 404 "KeyNotFound".
        /// </summary>
        public static Response RequestKeyChildren(string payload)
        {
            // JObject.Parse throws on malformed JSON, and nothing here catches it.
            var keyPath = (string)JObject.Parse(payload)["KeyPath"];
            var children = new RegistryHelper().GetSubKeyNames(keyPath, true);
            // A null result is the only not-found signal this method checks.
            if (children == null)
            {
                return new Response { ErrorCode = 404, ErrorDesc = "KeyNotFound", Type = ResponseType.SynchronousResponse };
            }
            return new Response { Payload = JsonConvert.SerializeObject(new { KeyChildren = children }), Type = ResponseType.SynchronousResponse };
        }
    }
}
