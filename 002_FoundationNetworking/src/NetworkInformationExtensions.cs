#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Foundation.Common;

using JetBrains.Annotations;

using FA = Foundation.Annotations;

#endregion

namespace Foundation.Networking
{
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass", Justification = "Extension class can be part of the same file.")]
    public static class NetworkInformationExtensions
    {
        #region Address Information Extensions

        /// <summary>
        /// A null info or null address gives false.
        /// </summary>
        public static bool IsAny([CanBeNull] this UnicastIPAddressInformation addressInfo)
        {
            var ipAddress = addressInfo?.Address;

            // ReSharper disable once PossibleNullReferenceException
            return Equals(ipAddress, IPAddress.Any) || Equals(ipAddress, IPAddress.IPv6Any);
        }

        /// <summary>   Indicates whether the specified <paramref name="address" /> is and 'Any' address. </summary>
        ///
        /// <param name="address">  The address to evaluate. </param>
        ///
        /// <returns>   true if the specified <paramref name="address" /> is and 'Any' address, false if not. </returns>
        public static bool IsAny([CanBeNull] this IPAddress address)
        {
            return Equals(address, IPAddress.Any) || Equals(address, IPAddress.IPv6Any);
        }

        /// <summary>   Indicates whether the specified <paramref name="address" /> is an IPAddress for AddressFamily.InterNetwork. </summary>
        ///
        /// <param name="address">  The address to evaluate. </param>
        ///
        /// <returns>   true if the specified <paramref name="address" /> is an IPAddress for AddressFamily.InterNetwork, false if not. </returns>
        public static bool IsIpV4([CanBeNull] this IPAddress address)
        {
            // Null gives false.
            return address?.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>   Indicates whether the specified <paramref name="address" /> is an IPAddress for AddressFamily.InterNetworkV6. </summary>
        ///
        /// <param name="address">  The address to evaluate. </param>
        ///
        /// <returns>   true if the specified <paramref name="address" /> is an IPAddress for AddressFamily.InterNetworkV6, false if not. </returns>
        public static bool IsIpV6([CanBeNull] this IPAddress address)
        {
            return address?.AddressFamily == AddressFamily.InterNetworkV6;
        }

        /// <summary>   Indicates whether the specified IP address is the loopback address. </summary>
        ///
        /// <exception cref="ArgumentNullException">    address is a null reference. </exception>
        ///
        /// <param name="address">  The IP address to evaluate. </param>
        ///
        /// <returns>   true if  <paramref name="address" /> is the IP loopback address; otherwise, false. </returns>
        public static bool IsLoopback([NotNull] this IPAddress address)
        {
            // Throws for null, unlike the other extensions here.
            return IPAddress.IsLoopback(address);
        }

        #endregion

        #region IPAddress extensions

        /// <summary>
        /// True only when the address is non-null and its family equals the given one.
        /// </summary>
        public static bool Match([CanBeNull] this IPAddress address, AddressFamily addressFamily)
        {
            return address?.AddressFamily == addressFamily;
        }

        #endregion
    }
}
