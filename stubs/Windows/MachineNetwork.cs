// Stand-in support, no Windows API of its own: reads this machine's interfaces and addresses from
// System.Net.NetworkInformation and turns NetworkChange events into one "changed" signal, for the
// IP Helper stand-ins (IPInterface, UnicastIPAddress, RoutingTable) and the WLAN and NLM stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Foundation.Common.Networking
{
    internal static class MachineNetwork
    {
        private static readonly object Sync = new object();
        private static Action _changed;

        /// <summary>
        /// Raised after the OS reports an address or availability change. NetworkChange is hooked
        /// only while someone listens.
        /// </summary>
        public static event Action Changed
        {
            add
            {
                lock (Sync)
                {
                    if (_changed == null)
                    {
                        NetworkChange.NetworkAddressChanged += HandleNetworkChange;
                        NetworkChange.NetworkAvailabilityChanged += HandleNetworkChange;
                    }

                    _changed += value;
                }
            }
            remove
            {
                lock (Sync)
                {
                    _changed -= value;
                    if (_changed == null)
                    {
                        NetworkChange.NetworkAddressChanged -= HandleNetworkChange;
                        NetworkChange.NetworkAvailabilityChanged -= HandleNetworkChange;
                    }
                }
            }
        }

        public static IReadOnlyList<Interface> ReadInterfaces()
        {
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                return new Interface[0];
            }

            return interfaces.Select(Read).Where(i => i != null).ToList();
        }

        /// <summary>
        /// The GUID Windows gives an interface. Elsewhere the id is a name, and a GUID is derived from
        /// it.
        /// </summary>
        public static Guid GetGuid(NetworkInterface networkInterface)
        {
            if (Guid.TryParse(networkInterface.Id, out var guid)) return guid;

            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(networkInterface.Id)));
            }
        }

        private static Interface Read(NetworkInterface networkInterface)
        {
            try
            {
                var properties = networkInterface.GetIPProperties();
                var index = properties.GetIPv4Properties()?.Index ?? properties.GetIPv6Properties()?.Index ?? 0;
                if (index == 0) return null;

                var isLoopback = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                // Mono reports the loopback interface's state as Unknown.
                var isUp = networkInterface.OperationalStatus == OperationalStatus.Up ||
                           (isLoopback && networkInterface.OperationalStatus != OperationalStatus.Down);
                var interfaceIndex = (NetworkInterfaceIndex)index;
                var addresses = properties.UnicastAddresses
                    .Select(a => new UnicastIPAddressRow(a.Address, GetPrefixLength(a), interfaceIndex))
                    .ToList();
                var gateways = properties.GatewayAddresses
                    .Select(g => g.Address)
                    .Where(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any))
                    .ToList();

                return new Interface(interfaceIndex, networkInterface.Name, GetGuid(networkInterface), networkInterface.NetworkInterfaceType, isUp, addresses, gateways);
            }
            catch (NetworkInformationException)
            {
                return null;
            }
        }

        private static int GetPrefixLength(UnicastIPAddressInformation address)
        {
            try
            {
                return address.PrefixLength;
            }
            catch (NotImplementedException)
            {
                // Mono does not implement PrefixLength: count the IPv4 mask's bits; IPv6 subnets are
                // taken as /64, the loopback address as /128.
                if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    return IPAddress.IPv6Loopback.Equals(address.Address) ? 128 : 64;
                }

                return address.IPv4Mask?.GetAddressBytes()
                    .Sum(b => Convert.ToString(b, 2).Count(c => c == '1')) ?? 32;
            }
        }

        private static void HandleNetworkChange(object sender, EventArgs e)
        {
            Action changed;
            lock (Sync)
            {
                changed = _changed;
            }

            changed?.Invoke();
        }

        internal sealed class Interface
        {
            public Interface(NetworkInterfaceIndex index, string name, Guid guid, NetworkInterfaceType type, bool isUp,
                IReadOnlyList<UnicastIPAddressRow> addresses, IReadOnlyList<IPAddress> gateways)
            {
                Index = index;
                Name = name;
                Guid = guid;
                Type = type;
                IsUp = isUp;
                Addresses = addresses;
                Gateways = gateways;
            }

            public NetworkInterfaceIndex Index { get; }

            public string Name { get; }

            public Guid Guid { get; }

            public NetworkInterfaceType Type { get; }

            public bool IsUp { get; }

            public IReadOnlyList<UnicastIPAddressRow> Addresses { get; }

            public IReadOnlyList<IPAddress> Gateways { get; }

            public bool Has(AddressFamily family) => Addresses.Any(a => a.Address.AddressFamily == family);
        }
    }
}
