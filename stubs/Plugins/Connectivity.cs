// Stands in for Plugin.Connectivity: network state from the interfaces .NET reports of this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// The plugin's ConnectionType also names Cellular, Wimax and Bluetooth; this stub has only
    /// these three, so a mobile-broadband or tunnel interface that is up comes out as Other.
    /// </summary>
    public enum ConnectionType { WiFi, Desktop, Other }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly Lazy<ConnectivityImplementation> current = new Lazy<ConnectivityImplementation>(() => new ConnectivityImplementation());
        public static ConnectivityImplementation Current => current.Value;
    }

    public class ConnectivityImplementation
    {
        bool lastConnected;

        public ConnectivityImplementation()
        {
            lastConnected = IsConnected;
            NetworkChange.NetworkAddressChanged += (s, e) => OnNetworkChange();
            NetworkChange.NetworkAvailabilityChanged += (s, e) => OnNetworkChange();
        }

        /// <summary>Raised when IsConnected changes.</summary>
        public event ConnectivityChangedEventHandler ConnectivityChanged;

        static IEnumerable<NetworkInterface> UpInterfaces() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up);

        /// <summary>True when any interface is up, loopback included (the server may be on this machine).</summary>
        public bool IsConnected => UpInterfaces().Any();

        public IEnumerable<ConnectionType> ConnectionTypes =>
            UpInterfaces().Select(n => n.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => ConnectionType.WiFi,
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT => ConnectionType.Desktop,
                _ => ConnectionType.Other
            }).Distinct().ToList();

        void OnNetworkChange()
        {
            var connected = IsConnected;
            if (connected == lastConnected)
                return;
            lastConnected = connected;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = connected });
        }
    }
}
