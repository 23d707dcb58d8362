/*
 * Finds a free IPv4 host address in a network and supplies an ordering for IP addresses. The
 * prefix-length overload of TryGetFirstAvailableLocalAddress does the search, and the netmask
 * overload converts its mask to a prefix length and delegates to it. The search starts at the
 * given prefix and widens the network one bit at a time until an address not in the local set
 * turns up. The comparer orders same-family addresses byte by byte.
 */
namespace Foundation.Networking
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;

    using Foundation.Annotations;

    #endregion

    /// <summary>Managing IP address operations.</summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass", Justification = "Extension class can be part of the same file.")]
    public static class IPAddressManager
    {
        /// <summary>  Returns a comparer for IP addresses.  </summary>
        ///
        /// <value>  The IP address comparer.  </value>
        public static IComparer<IPAddress> IPAddressComparer => new IPAddressComparerInternal();

        /// <summary>
        /// Try to get first available local address.
        /// </summary>
        /// <param name="networkAddress">The network address.</param>
        /// <param name="startCidr">The cidr to start with.</param>
        /// <param name="localAddresses">The local addresses.</param>
        /// <param name="result">The result.</param>
        /// <returns>A value indicating whether operation succeeded.</returns>
        public static bool TryGetFirstAvailableLocalAddress(IPAddress networkAddress, byte startCidr, ISet<IPAddress> localAddresses, out (IPAddress Address, IPAddress BroadcastAddress, IPAddress Netmask) result)
        {
            Check.NotNull(networkAddress, nameof(networkAddress));
            Check.NotNull(localAddresses, nameof(localAddresses));

            // The out value is set first, so every failing return leaves all three parts null.
            result = (null, null, null);

            // Moves from startCidr toward shorter prefixes, i.e. larger networks. The loop ends
            // through the break when TryToNetmask rejects the counter, or through the return on a
            // match.
            for (byte cidrCounter = startCidr; cidrCounter >= 0; cidrCounter--)
            {
                if (!System.Net.IPNetwork.TryToNetmask(cidrCounter, AddressFamily.InterNetwork, out var netmask))
                {
                    break;
                }

                var ipNetwork = IPNetwork.Parse(networkAddress, netmask);
                var broadcastAddress = ipNetwork.LastUsable;

                foreach (var ipAddress in ipNetwork.ListIPAddress(FilterEnum.Usable))
                {
                    if (!localAddresses.Contains(ipAddress) && !broadcastAddress.Equals(ipAddress))
                    {
                        result = (ipAddress, broadcastAddress, netmask);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Try to get first available local address.
        /// </summary>
        /// <param name="networkAddress">The network address.</param>
        /// <param name="startNetMask">The net mask to start with.</param>
        /// <param name="localAddresses">The local addresses.</param>
        /// <param name="result">The result.</param>
        /// <returns>A value indicating whether operation succeeded.</returns>
        public static bool TryGetFirstAvailableLocalAddress(IPAddress networkAddress, IPAddress startNetMask, ISet<IPAddress> localAddresses, out (IPAddress Address, IPAddress BroadcastAddress, IPAddress Netmask) result)
        {
            Check.NotNull(networkAddress, nameof(networkAddress));
            Check.NotNull(startNetMask, nameof(startNetMask));
            Check.NotNull(localAddresses, nameof(localAddresses));

            result = (null, null, null);

            // Fails when the mask cannot be turned into a prefix length, such as a mask whose one
            // bits are not contiguous.
            if (!System.Net.IPNetwork.TryToCidr(startNetMask, out var startCidr))
            {
                return false;
            }

            return TryGetFirstAvailableLocalAddress(networkAddress, startCidr.Value, localAddresses, out result);
        }

        #region IPAddressComparerInternal class

        /// <summary>
        /// Implements both the generic and non-generic IComparer, so either kind of sort or sorted
        /// collection can use it.
        /// </summary>
        private sealed class IPAddressComparerInternal : IComparer<IPAddress>, System.Collections.IComparer
        {
            public int Compare(object x, object y)
            {
                // Null sorts before any address. The same reference, including two nulls, compares
                // equal.
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }
                if (y == null)
                {
                    return 1;
                }
                if (x == null)
                {
                    return -1;
                }
                if (x is IPAddress xx && y is IPAddress yy)
                {
                    return Compare(xx, yy);
                }

                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Object must be of type {0}", nameof(IPAddress)));
            }

            public int Compare(IPAddress x, IPAddress y)
            {
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }
                if (y == null)
                {
                    return 1;
                }
                if (x == null)
                {
                    return -1;
                }

                // Addresses of different families are never ordered; the else branch throws, so
                // sorting a mixed IPv4/IPv6 list fails.
                if (x.AddressFamily == y.AddressFamily)
                {
                    // We have to check if one is greater than the other.

                    byte[] xBytes = x.GetAddressBytes();
                    byte[] yBytes = y.GetAddressBytes();

                    // They are all the same size (4/16).
                    for (var i = 0; i < xBytes.Length; i++)
                    {
                        var r = xBytes[i].CompareTo(yBytes[i]);
                        if (r != 0)
                        {
                            return r;
                        }
                    }
                }
                else
                {
                    throw new ArgumentException("Cannot compare two addresses no in the same Address Family.");
                }

                // All bytes equal means the same address value, even when the instances differ.
                return 0;
            }
        }

        #endregion
    }
}
