/*
 * Forwards registry change subscriptions to another endpoint over RPC instead of watching the
 * registry here. Register and Unregister each open a new client and wrap the subscription
 * arguments as a JSON payload. The payload goes in a request naming the registry event contract
 * and a command, which is sent with no further arguments.
 */
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using System;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    public class RegistryChangeEventSource
    {
        private static readonly Lazy<RegistryChangeEventSource> InstanceLazy = new Lazy<RegistryChangeEventSource>(() => new RegistryChangeEventSource());
        public static RegistryChangeEventSource Instance => InstanceLazy.Value;

        private RegistryChangeEventSource() { }

        public void Register(RegistryChangeEventSubArgs subArg)
        {
            var client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            var requestObj = new Request
            {
                Contract = "Evritra.Vantage.RegistryEvent",
                Command = "SubscribeRegChange",
                Payload = subArg.ToJson(),
            };
            client.MakeRequest(requestObj.ToJson(), null, null);
        }

        public void Unregister(RegistryChangeEventSubArgs subArg)
        {
            var client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            // Unregister differs from Register only in the Command value; the client identifier,
            // contract and payload shape are the same.
            var requestObj = new Request
            {
                Contract = "Evritra.Vantage.RegistryEvent",
                Command = "UnSubscribeRegChange",
                Payload = subArg.ToJson(),
            };
            client.MakeRequest(requestObj.ToJson(), null, null);
        }
    }
}
