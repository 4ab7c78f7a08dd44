/*
 * Reports network changes as NetworkAddrChange events on the event pump. Start subscribes to
 * address changes from System.Net and to status changes from the Windows connectivity API, and
 * Stop removes both handlers. Both paths build the same event, told apart only by the trigger, and
 * each carries whether internet access is available at that moment.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Windows.Networking.Connectivity;
using System.Net.NetworkInformation;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class NetworkEventSource : IKnownEventSource
    {
        private static readonly Lazy<NetworkEventSource> InstanceLazy = new Lazy<NetworkEventSource>(() => new NetworkEventSource());

        public static NetworkEventSource Instance => InstanceLazy.Value;

        private NetworkEventSource() { }

        private void OnNetworkStatusChanged(object sender) { FireNetworkEvent(NetworkChangeTrigger.ConnectionChange); }

        private void OnNetworkAddressChanged(object sender, EventArgs e) { FireNetworkEvent(NetworkChangeTrigger.AddressChange); }

        /// <summary>
        /// The connectivity check runs when the event is built, not when the change happened. Any
        /// failure is logged at warning and at error, and no event is fired.
        /// </summary>
        private void FireNetworkEvent(NetworkChangeTrigger trigger)
        {
            try
            {
                var eventArg = new NetworkChangeEventArgs
                {
                    IsConnected = IsConnectedToInternet(),
                    Trigger = trigger
                };

                var ev = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
                {
                    Name = KnownEvents.NetworkAddrChange.ToString(),
                    EventArgs = eventArg.ToJson()
                };

                EventPump.Instance.FireEvent(ev);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"FireNetworkFail, {trigger} errorMessage:{ex.Message}");
                LogUtil.Logger.Error($"Failed to fireNetworkEvent {trigger}");
            }
        }

        private bool IsConnectedToInternet()
        {
            var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            // A missing internet profile yields null, which compares unequal to InternetAccess, so
            // no profile reads as disconnected; limited or local-only connectivity also reads as
            // false.
            return connectionProfile?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }

        /// <summary>
        /// Each call adds one more handler per event, so calls must pair with Stop to avoid
        /// duplicate events.
        /// </summary>
        public void Start()
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;            
            NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        }
        
        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;            
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        }
    }
}
