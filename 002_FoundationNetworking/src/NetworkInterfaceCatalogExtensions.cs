using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Foundation.Annotations;
using Foundation.Common.Networking;
using JetBrains.Annotations;

namespace Foundation.Networking
{
    public static class NetworkInterfaceCatalogExtensions
    {
        /// <summary>
        /// Tries to retrieve the given <see cref="NetworkInterface" /> from the <see cref="INetworkInterfaceCatalog" />
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <param name="index">The <see cref="NetworkInterfaceIndex" /> of the <see cref="NetworkInterface" /> to retrieve</param>
        /// <param name="networkInterface">The <see cref="NetworkInterface" />, or <c>null</c></param>
        /// <returns><c>true</c> if the <see cref="NetworkInterface" /> could be found in the <see cref="INetworkInterfaceCatalog" />, otherwise <c>false</c></returns>
        public static bool TryGetNetworkInterface(this INetworkInterfaceCatalog catalog, NetworkInterfaceIndex index, [CanBeNull] out NetworkInterface networkInterface)
        {
            Check.NotNull(catalog, nameof(catalog));

            // Returns the first interface whose index matches, whatever its state, so a down or
            // loopback interface can still be returned here, unlike the primary lookup below.
            networkInterface = catalog.GetAllNetworkInterfaces().FirstOrDefault(i => i.Match(index));
            return networkInterface != null;
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="INetworkInterfaceCatalog" /> has an actual network connection
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <returns><c>true</c> if there is an actual network connection, otherwise <c>false</c></returns>
        /// <remarks>
        /// At any given time at most one interface is marked as primary.
        /// The <see cref="NetworkInterface" /> marked primary is the interface associated with the best TCP/IP
        /// route to all destinations.
        /// </remarks>
        public static bool HasPrimaryNetworkInterface([NotNull] this INetworkInterfaceCatalog catalog)
        {
            // Discards the interface and keeps only the result, so a primary index whose interface
            // is down or loopback counts as no connection.
            return catalog.TryGetCurrentPrimaryNetworkInterface(out _);
        }

        /// <summary>
        /// Tries to get the current primary <see cref="NetworkInterface" />
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <param name="networkInterface">The <see cref="NetworkInterface" />, or <c>null</c></param>
        /// <returns><c>true</c> if a primary network interface is found, otherwise <c>false</c></returns>
        /// <remarks>
        /// At any given time at most one interface is marked as primary.
        /// The <see cref="NetworkInterface" /> marked primary is the interface associated with the best TCP/IP
        /// route to all destinations.
        /// </remarks>
        /// <remarks>
        /// This is a convenience overload to <see cref="TryGetCurrentPrimaryNetworkInterface(INetworkInterfaceCatalog, bool, out NetworkInterface)" />
        /// specifying that we prefer the lowest hardware interface in the stack
        /// </remarks>
        public static bool TryGetCurrentPrimaryNetworkInterface(this INetworkInterfaceCatalog catalog, [CanBeNull] out NetworkInterface networkInterface)
        {
            // Defaults to the hardware interface, so with a tunnel active this returns the
            // physical adapter under it rather than the tunnel.
            return catalog.TryGetCurrentPrimaryNetworkInterface(true, out networkInterface);
        }

        /// <summary>
        /// Tries to get the current primary <see cref="NetworkInterface" />
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <param name="hardwareOnly">
        /// <c>false</c> to return the highest interface in the stack, e.g. a PPTP interface
        /// <c>true</c> to return the lowest interface in the stack, e.g. realtek, nvidia, intel
        /// </param>
        /// <param name="networkInterface">The <see cref="NetworkInterface" />, or <c>null</c></param>
        /// <returns><c>true</c> if a primary network interface is found, otherwise <c>false</c></returns>
        /// <remarks>
        /// At any given time at most one interface is marked as primary.
        /// The <see cref="NetworkInterface" /> marked primary is the interface associated with the best TCP/IP
        /// route to all destinations.
        /// </remarks>
        public static bool TryGetCurrentPrimaryNetworkInterface([NotNull] this INetworkInterfaceCatalog catalog, bool hardwareOnly, [CanBeNull] out NetworkInterface networkInterface)
        {
            Check.NotNull(catalog, nameof(catalog));

            NetworkInterfaceIndex index;
            // Cleared before any early return so callers never see a stale interface when the
            // result is false.
            networkInterface = null;
            // No primary index means no best route exists right now, for example with every
            // adapter disconnected; this is reported as false, not as an error.
            if (!NetworkExtension.TryGetPrimaryNetworkInterfaceIndex(out index))
            {
                return false;
            }

            if (hardwareOnly)
            {
                // Walks down from the index that holds the route, such as a PPTP link, to the
                // adapter beneath it; matching then runs against that adapter's index.
                index = index.GetTheLowestInterfaceInStack();
            }
            // A matching index alone is not enough: the interface must also be up and must not be
            // loopback, otherwise false is returned even though an index was found.
            networkInterface = catalog.GetAllNetworkInterfaces().FirstOrDefault(i => i.Match(index) && i.IsUp() && !i.IsLoopback());
            return networkInterface != null;
        }

        /// <summary>
        /// Determines whether the network interface catalog has active tunnel connections
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <returns><c>true</c> is there is an active tunnel connection, otherwise <c>false</c></returns>
        public static bool HasActiveTunnelConnections([NotNull] this INetworkInterfaceCatalog catalog)
        {
            Check.NotNull(catalog, nameof(catalog));

            // Only tunnels that are up count; a configured but disconnected tunnel returns false.
            // An empty catalog also returns false.
            return catalog.GetAllNetworkInterfaces().Any(i => i.IsUp() && i.IsTunnel());
        }

        /// <summary>
        /// Gets all enabled interface IP addresses, unicast only
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <returns>An enumeration of <see cref="UnicastIPAddressInformation" /></returns>
        public static IEnumerable<UnicastIPAddressInformation> GetAllEnabledInterfaceIpAddresses([NotNull] this INetworkInterfaceCatalog catalog)
        {
            Check.NotNull(catalog, nameof(catalog));

            // Interfaces that are down add nothing, and interfaces that are up contribute all of
            // their addresses, so the result may be empty and may repeat addresses across
            // interfaces.
            return catalog.GetAllNetworkInterfaces(i => i.IsUp()).SelectMany(i => i.GetIpAddresses());
        }

        /// <summary>
        /// Gets all network interfaces in the catalog that satisfy a predicate
        /// </summary>
        /// <param name="catalog">The calling catalog</param>
        /// <param name="match">A <see cref="NetworkInterface" /> predicate</param>
        /// <returns>The <see cref="NetworkInterface" /> results</returns>
        public static IEnumerable<NetworkInterface> GetAllNetworkInterfaces([NotNull] this INetworkInterfaceCatalog catalog, [NotNull] Predicate<NetworkInterface> match)
        {
            Check.NotNull(catalog, nameof(catalog));
            Check.NotNull(match, nameof(match));

            // Filtering is deferred, so the catalog is read and the predicate runs only when the
            // result is enumerated, and again on each enumeration.
            return catalog.GetAllNetworkInterfaces().Where(i => match(i));
        }
    }
}
