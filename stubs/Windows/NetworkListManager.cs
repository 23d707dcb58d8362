// Stand-in for the Network List Manager COM classes (NETWORKLIST interop of netprofm.dll:
// NetworkListManagerClass, INetworkListManager, NLM_CONNECTIVITY and the
// INetworkConnectionEvents.NetworkConnectionConnectivityChanged event). Connectivity comes from
// this machine: NetworkInterface.GetIsNetworkAvailable(), and per family an interface that is up
// with an address (subnet) and a gateway (internet; NCSI's web probe is not made). NetworkChange
// events raise NetworkConnectionConnectivityChanged when the connectivity changes. A test sets the
// connectivity as the OS would with SimulateConnectivity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Foundation.Common.Networking;

namespace NETWORKLIST
{
    [Flags]
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0,
        NLM_CONNECTIVITY_IPV4_NOTRAFFIC = 0x1,
        NLM_CONNECTIVITY_IPV6_NOTRAFFIC = 0x2,
        NLM_CONNECTIVITY_IPV4_SUBNET = 0x10,
        NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_SUBNET = 0x100,
        NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    public delegate void INetworkConnectionEvents_NetworkConnectionConnectivityChangedEventHandler(Guid connectionId, NLM_CONNECTIVITY newConnectivity);

    public interface INetworkListManager
    {
        bool IsConnected { get; }

        bool IsConnectedToInternet { get; }
    }

    public class NetworkListManagerClass : INetworkListManager
    {
        private const NLM_CONNECTIVITY Internet = NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET | NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET;

        private static readonly object Sync = new object();
        private static readonly HashSet<NetworkListManagerClass> Listeners = new HashSet<NetworkListManagerClass>();
        private static NLM_CONNECTIVITY? _simulated;
        private static NLM_CONNECTIVITY _lastRaised;

        private INetworkConnectionEvents_NetworkConnectionConnectivityChangedEventHandler _connectivityChanged;

        /// <summary>Raised when the connectivity of the machine's connection changes.</summary>
        public event INetworkConnectionEvents_NetworkConnectionConnectivityChangedEventHandler NetworkConnectionConnectivityChanged
        {
            add
            {
                lock (Sync)
                {
                    _connectivityChanged += value;
                    if (!Listeners.Add(this) || Listeners.Count != 1) return;

                    _lastRaised = Connectivity;
                    MachineNetwork.Changed += HandleMachineChanged;
                }
            }
            remove
            {
                lock (Sync)
                {
                    _connectivityChanged -= value;
                    if (_connectivityChanged != null || !Listeners.Remove(this) || Listeners.Count != 0) return;

                    MachineNetwork.Changed -= HandleMachineChanged;
                }
            }
        }

        public bool IsConnected => Connectivity != NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED;

        public bool IsConnectedToInternet => (Connectivity & Internet) != 0;

        private static NLM_CONNECTIVITY Connectivity
        {
            get
            {
                lock (Sync)
                {
                    if (_simulated.HasValue) return _simulated.Value;
                }

                return ReadMachineConnectivity();
            }
        }

        /// <summary>
        /// For tests: the OS now reports this connectivity (null: the machine's own again). Raises
        /// NetworkConnectionConnectivityChanged when it differs from the last reported.
        /// </summary>
        internal static void SimulateConnectivity(NLM_CONNECTIVITY? connectivity)
        {
            lock (Sync) _simulated = connectivity;
            HandleMachineChanged();
        }

        private static NLM_CONNECTIVITY ReadMachineConnectivity()
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED;

            var connectivity = NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_NOTRAFFIC | NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_NOTRAFFIC;
            foreach (var machineInterface in MachineNetwork.ReadInterfaces().Where(i => i.IsUp && i.Type != NetworkInterfaceType.Loopback))
            {
                if (machineInterface.Addresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    connectivity |= NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_SUBNET;
                }

                if (machineInterface.Addresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal))
                {
                    connectivity |= NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_SUBNET;
                }

                if (machineInterface.Gateways.Any(g => g.AddressFamily == AddressFamily.InterNetwork))
                {
                    connectivity |= NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET;
                }

                if (machineInterface.Gateways.Any(g => g.AddressFamily == AddressFamily.InterNetworkV6))
                {
                    connectivity |= NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET;
                }
            }

            return connectivity;
        }

        private static void HandleMachineChanged()
        {
            var connectivity = Connectivity;
            INetworkConnectionEvents_NetworkConnectionConnectivityChangedEventHandler[] handlers;
            lock (Sync)
            {
                if (connectivity == _lastRaised) return;

                _lastRaised = connectivity;
                handlers = Listeners.Select(l => l._connectivityChanged).Where(h => h != null).ToArray();
            }

            // The stand-in knows one connection, the machine's, and gives it no id of its own.
            foreach (var handler in handlers)
            {
                handler(Guid.Empty, connectivity);
            }
        }
    }
}
