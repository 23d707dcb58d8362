using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Foundation.Common.Networking
{
    public static class NetworkInterfaceExtensions
    {
        /// <summary>Whether the interface has the index; never for Unknown.</summary>
        public static bool Match(this NetworkInterface networkInterface, NetworkInterfaceIndex index) =>
            index != NetworkInterfaceIndex.Unknown && networkInterface.GetIndex() == index;

        public static bool IsUp(this NetworkInterface networkInterface) =>
            networkInterface.OperationalStatus == OperationalStatus.Up;

        public static bool IsLoopback(this NetworkInterface networkInterface) =>
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback;

        /// <summary>Tunnel and point-to-point interfaces, as VPN connections are.</summary>
        public static bool IsTunnel(this NetworkInterface networkInterface) =>
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp;

        /// <summary>The unicast addresses of the interface.</summary>
        public static IEnumerable<UnicastIPAddressInformation> GetIpAddresses(this NetworkInterface networkInterface) =>
            networkInterface.GetIPProperties().UnicastAddresses;

        /// <summary>The interface's index (as GetIndex), false when it has none.</summary>
        public static bool TryGetIndex(this NetworkInterface networkInterface, out int index)
        {
            index = (int)networkInterface.GetIndex();
            return index != (int)NetworkInterfaceIndex.Unknown;
        }

        /// <summary>The IPv4 index, else the IPv6 index; Unknown when the interface has neither.</summary>
        internal static NetworkInterfaceIndex GetIndex(this NetworkInterface networkInterface)
        {
            var properties = networkInterface.GetIPProperties();
            try
            {
                var ipv4 = properties.GetIPv4Properties();
                if (ipv4 != null) return (NetworkInterfaceIndex)ipv4.Index;
            }
            catch (NetworkInformationException)
            {
                // IPv4 is not enabled on the interface.
            }

            try
            {
                return (NetworkInterfaceIndex)(properties.GetIPv6Properties()?.Index ?? 0);
            }
            catch (NetworkInformationException)
            {
                return NetworkInterfaceIndex.Unknown;
            }
        }
    }
}
