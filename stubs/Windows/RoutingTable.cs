// Stand-in for the IP Helper routing functions behind Foundation.Common.Networking.RoutingTable
// (NotifyRouteChange2, GetIpForwardEntry2, CreateIpForwardEntry2, DeleteIpForwardEntry2,
// GetBestInterfaceEx in iphlpapi.dll). The routing table is kept in memory: it starts with this
// machine's on-link and default routes (System.Net.NetworkInformation), and AddRoute/DeleteRoute
// change only it and notify the registrations, as Windows does. Failures are thrown as
// NetworkInformationException with the Windows error code. A test changes routes the way the OS
// would by calling AddRoute/DeleteRoute, and reads the table with GetRows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Foundation.Common.Interop;

namespace Foundation.Common.Networking
{
    public static class RoutingTable
    {
        private const int ErrorInvalidParameter = 87;
        private const int ErrorNetworkUnreachable = 1231;
        private const int ErrorObjectAlreadyExists = 5010;

        public delegate void IPForwardChangeCallback(IntPtr callerContext, IPForwardRow row, MibNotificationType notificationType);

        private static readonly object Sync = new object();
        private static readonly ChangeSubscribers<IPForwardRow> Subscribers =
            new ChangeSubscribers<IPForwardRow>(row => row.DestinationPrefix.AddressFamily);
        private static List<IPForwardRow> _rows;

        /// <summary>
        /// Registers for route changes of the family (Unspecified: both). With initialNotification
        /// each current route is first delivered as Initial. Disposing the handle ends the
        /// registration.
        /// </summary>
        public static SafeHandle NotifyRouteChange(AddressFamily family, IPForwardChangeCallback callback, object context, bool initialNotification)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            return Subscribers.Add(family, (ctx, row, type) => callback(ctx, row, type), context,
                initialNotification ? (Func<IEnumerable<IPForwardRow>>)GetRows : null);
        }

        /// <summary>The table's route with the row's destination, next hop and interface; ERROR_NOT_FOUND when absent.</summary>
        public static IPForwardRow GetIPForwardEntry(IPForwardRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            lock (Sync)
            {
                return Find(row.DestinationPrefix, row.NextHop, row.InterfaceIndex)
                       ?? throw new NetworkInformationException((int)Win32Error.ERROR_NOT_FOUND);
            }
        }

        /// <summary>
        /// Adds a route; a null gateway makes it on-link. ERROR_NOT_FOUND when the machine has no such
        /// interface, ERROR_OBJECT_ALREADY_EXISTS when the route is there already.
        /// </summary>
        public static void AddRoute(IPNetworkPrefix destination, IPAddress gateway, NetworkInterfaceIndex interfaceIndex, int metric)
        {
            var nextHop = NextHop(destination, gateway);
            CheckInterface(interfaceIndex);

            var row = new IPForwardRow(destination, nextHop, interfaceIndex, metric);
            lock (Sync)
            {
                if (Find(destination, nextHop, interfaceIndex) != null)
                {
                    throw new NetworkInformationException(ErrorObjectAlreadyExists);
                }

                Rows.Add(row);
            }

            Subscribers.Notify(row, MibNotificationType.Add);
        }

        /// <summary>Deletes a route; ERROR_NOT_FOUND when the table has no such route or the machine no such interface.</summary>
        public static void DeleteRoute(IPNetworkPrefix destination, IPAddress gateway, NetworkInterfaceIndex interfaceIndex)
        {
            var nextHop = NextHop(destination, gateway);
            CheckInterface(interfaceIndex);

            IPForwardRow row;
            lock (Sync)
            {
                row = Find(destination, nextHop, interfaceIndex)
                      ?? throw new NetworkInformationException((int)Win32Error.ERROR_NOT_FOUND);
                Rows.Remove(row);
            }

            Subscribers.Notify(row, MibNotificationType.Delete);
        }

        /// <summary>
        /// The interface of the best route to the destination: the longest matching prefix, then the
        /// lowest metric. ERROR_NETWORK_UNREACHABLE when no route matches.
        /// </summary>
        public static NetworkInterfaceIndex GetBestInterface(IPAddress destination)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));

            lock (Sync)
            {
                var best = Rows.Where(r => r.DestinationPrefix.Contains(destination))
                    .OrderByDescending(r => r.DestinationPrefix.PrefixLength)
                    .ThenBy(r => r.Metric)
                    .FirstOrDefault();
                return best?.InterfaceIndex ?? throw new NetworkInformationException(ErrorNetworkUnreachable);
            }
        }

        /// <summary>The routes in the table now (what "route print" would show).</summary>
        internal static IReadOnlyList<IPForwardRow> GetRows()
        {
            lock (Sync)
            {
                return Rows.ToList();
            }
        }

        private static List<IPForwardRow> Rows => _rows ?? (_rows = ReadMachineRoutes());

        private static IPForwardRow Find(IPNetworkPrefix destination, IPAddress nextHop, NetworkInterfaceIndex interfaceIndex) =>
            Rows.FirstOrDefault(r => r.DestinationPrefix.Equals(destination) && r.NextHop.Equals(nextHop) && r.InterfaceIndex == interfaceIndex);

        private static IPAddress NextHop(IPNetworkPrefix destination, IPAddress gateway)
        {
            var family = destination.AddressFamily;
            if (gateway == null) return family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any;
            if (gateway.AddressFamily != family) throw new NetworkInformationException(ErrorInvalidParameter);

            return gateway;
        }

        private static void CheckInterface(NetworkInterfaceIndex interfaceIndex)
        {
            if (MachineNetwork.ReadInterfaces().All(i => i.Index != interfaceIndex))
            {
                throw new NetworkInformationException((int)Win32Error.ERROR_NOT_FOUND);
            }
        }

        /// <summary>The machine's routes as Windows would list them: on-link subnets and default routes of the interfaces that are up.</summary>
        private static List<IPForwardRow> ReadMachineRoutes()
        {
            var rows = new List<IPForwardRow>();
            foreach (var machineInterface in MachineNetwork.ReadInterfaces().Where(i => i.IsUp))
            {
                foreach (var address in machineInterface.Addresses.Where(a => !a.Address.IsIPv6LinkLocal))
                {
                    var onLink = new IPForwardRow(Subnet(address.Address, address.PrefixLength),
                        address.Address.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
                        machineInterface.Index, 0);
                    if (!rows.Any(r => r.DestinationPrefix.Equals(onLink.DestinationPrefix) && r.InterfaceIndex == onLink.InterfaceIndex))
                    {
                        rows.Add(onLink);
                    }
                }

                foreach (var gateway in machineInterface.Gateways)
                {
                    var any = gateway.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any;
                    rows.Add(new IPForwardRow(new IPNetworkPrefix(any, 0), gateway, machineInterface.Index, 0));
                }
            }

            return rows;
        }

        private static IPNetworkPrefix Subnet(IPAddress address, int prefixLength)
        {
            var bytes = address.GetAddressBytes();
            for (var bit = prefixLength; bit < bytes.Length * 8; bit++)
            {
                bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
            }

            return new IPNetworkPrefix(new IPAddress(bytes), prefixLength);
        }
    }
}
