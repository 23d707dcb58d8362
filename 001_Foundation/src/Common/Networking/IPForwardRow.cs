using System.Net;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// One route of the IP routing table (Windows MIB_IPFORWARD_ROW2).
    /// </summary>
    public sealed class IPForwardRow
    {
        public IPForwardRow(IPNetworkPrefix destinationPrefix, IPAddress nextHop, NetworkInterfaceIndex interfaceIndex, int metric)
        {
            DestinationPrefix = destinationPrefix;
            NextHop = nextHop;
            InterfaceIndex = interfaceIndex;
            Metric = metric;
        }

        public IPNetworkPrefix DestinationPrefix { get; }

        /// <summary>The gateway, or the unspecified address for an on-link route.</summary>
        public IPAddress NextHop { get; }

        public NetworkInterfaceIndex InterfaceIndex { get; }

        public int Metric { get; }

        public override string ToString() => $"{DestinationPrefix} via {NextHop} on {(int)InterfaceIndex}, metric {Metric}";
    }
}
