/*
 * Watches wireless interfaces by keeping a snapshot of which are up, keyed by interface name.
 * Whenever the system reports an address or availability change, it compares a fresh snapshot
 * against the stored one. Each interface whose state differs produces one WlanConnectionChange
 * event through the event pump, carrying the name and Connected or Disconnected. Start sets the
 * baseline before any change is compared, and one lock guards the snapshot and the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Fires WlanConnectionChange when a wireless interface connects or disconnects.
    /// </summary>
    internal class WlanEventSource : IKnownEventSource
    {
        private static readonly Lazy<WlanEventSource> InstanceLazy = new Lazy<WlanEventSource>(() => new WlanEventSource());

        private readonly object _sync = new object();
        private Dictionary<string, bool> _connected = new Dictionary<string, bool>();

        public static WlanEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            lock (_sync)
            {
                // The snapshot is taken before subscribing, so the first change is compared with
                // the state at start rather than with an empty map that would report every up
                // interface as newly connected.
                _connected = WirelessConnections();
            }
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        }

        public void Stop()
        {
            // Unsubscribing keeps the last snapshot; a later Start takes a new one.
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }

        private void OnNetworkChanged(object sender, System.EventArgs e)
        {
            try
            {
                // The lock serializes handlers so two notifications cannot interleave the
                // comparison and the swap.
                lock (_sync)
                {
                    var now = WirelessConnections();
                    // The union covers interfaces that appeared or vanished, and a missing one
                    // reads as false: an up interface that disappears fires Disconnected, while a
                    // new interface that is down fires nothing.
                    foreach (var name in now.Keys.Union(_connected.Keys))
                    {
                        now.TryGetValue(name, out var isConnected);
                        _connected.TryGetValue(name, out var wasConnected);
                        if (isConnected != wasConnected)
                        {
                            Fire(name, isConnected ? WlanConnectionTrigger.Connected : WlanConnectionTrigger.Disconnected);
                        }
                    }
                    // The snapshot is replaced only after every event has fired; if an exception
                    // escapes earlier, the old snapshot stays and the next change is compared
                    // against it.
                    _connected = now;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to fire WLAN event, " + ex.Message);
            }
        }

        private static void Fire(string interfaceName, WlanConnectionTrigger trigger)
        {
            EventPump.Instance.FireEvent(new Event
            {
                Name = KnownEvents.WlanConnectionChange.ToString(),
                EventArgs = new WlanConnectionEventArgs { InterfaceName = interfaceName, Trigger = trigger }.ToJson()
            });
        }

        /// <summary>
        /// Each wireless interface, and whether it is connected (up).
        /// </summary>
        private static Dictionary<string, bool> WirelessConnections()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .ToDictionary(n => n.Name, n => n.OperationalStatus == OperationalStatus.Up);
        }
    }
}
