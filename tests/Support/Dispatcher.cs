using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests.Support
{
    /// <summary>
    /// Hands a request to the service's dispatcher in this process, as the RPC server does for a trusted client.
    /// </summary>
    public static class Dispatcher
    {
        public static JObject Dispatch(string contract, string command, string payload)
        {
            var request = new JObject { ["Contract"] = contract, ["Command"] = command, ["Payload"] = payload }.ToString();
            // The caller id is this process's own id; the event is never signalled.
            using (var dispatcher = new MessageDispacher(new ManualResetEvent(false), (uint)System.Diagnostics.Process.GetCurrentProcess().Id))
            {
                // RequestMade must succeed; an empty response gives null rather than a parse
                // error.
                Assert.True(dispatcher.RequestMade(request, out var response));
                return response == null ? null : JObject.Parse(response);
            }
        }
    }
}
