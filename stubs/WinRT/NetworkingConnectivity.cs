// Stand-in for WinRT Windows.Networking.Connectivity (NetworkInformation, ConnectionProfile, NetworkConnectivityLevel),
// answered from System.Net.NetworkInformation: the machine's own interfaces and NetworkChange events.
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public delegate void NetworkStatusChangedEventHandler(object sender);

    /// <summary>
    /// WinRT's enum is None, LocalAccess, ConstrainedInternetAccess and InternetAccess (0 to 3);
    /// here there are only two members, numbered 0 and 1.
    /// </summary>
    public enum NetworkConnectivityLevel
    {
        LocalAccess,
        InternetAccess,
    }

    public sealed class ConnectionProfile
    {
        private readonly NetworkConnectivityLevel _level;

        internal ConnectionProfile(NetworkConnectivityLevel level)
        {
            _level = level;
        }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return _level;
        }
    }

    public static class NetworkInformation
    {
        private static readonly object Sync = new object();
        private static NetworkStatusChangedEventHandler _statusChanged;
        private static bool _hooked;

        /// <summary>Raised when NetworkChange reports an address or availability change; hooked on first subscription.</summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add
            {
                lock (Sync)
                {
                    _statusChanged += value;
                    if (!_hooked)
                    {
                        NetworkChange.NetworkAddressChanged += (s, e) => Raise();
                        NetworkChange.NetworkAvailabilityChanged += (s, e) => Raise();
                        _hooked = true;
                    }
                }
            }
            remove
            {
                lock (Sync)
                {
                    _statusChanged -= value;
                }
            }
        }

        /// <summary>Null when no non-loopback interface is up; InternetAccess when an up one has a gateway, else LocalAccess.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
            if (up.Count == 0)
            {
                return null;
            }
            // Any gateway counts as internet access, with no check that the internet is reached,
            // where WinRT can report LocalAccess or ConstrainedInternetAccess for such a link.
            var hasGateway = up.Any(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address != null));
            return new ConnectionProfile(hasGateway ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess);
        }

        private static void Raise()
        {
            NetworkStatusChangedEventHandler handlers;
            lock (Sync)
            {
                handlers = _statusChanged;
            }
            handlers?.Invoke(null);
        }
    }
}
