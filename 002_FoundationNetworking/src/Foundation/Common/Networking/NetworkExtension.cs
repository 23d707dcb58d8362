using System.Net;
using System.Net.NetworkInformation;

namespace Foundation.Common.Networking
{
    public static class NetworkExtension
    {
        /// <summary>
        /// The interface of the best IPv4 route to all destinations (the default route); false when
        /// there is none, e.g. with every adapter disconnected.
        /// </summary>
        public static bool TryGetPrimaryNetworkInterfaceIndex(out NetworkInterfaceIndex index)
        {
            try
            {
                index = RoutingTable.GetBestInterface(IPAddress.Any);
            }
            catch (NetworkInformationException)
            {
                index = NetworkInterfaceIndex.Unknown;
            }

            return index != NetworkInterfaceIndex.Unknown;
        }
    }
}
