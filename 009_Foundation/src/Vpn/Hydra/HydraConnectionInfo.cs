/*
 * Describes an established hydra connection. The adapter indices, session id, version and server
 * endpoint are read from the host once, in the constructor, and never change afterwards. Traffic
 * counters are refreshed from the host's TrafficChanged event until Dispose unsubscribes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using AFVpn = Foundation.ExtProc.Hydra.AFVpn;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraConnectionInfo : IVpnConnectionInfo
    {
        private readonly AFVpn _host;
        /// <summary>
        /// Stays null until the host raises its first traffic event; each event replaces the whole
        /// value.
        /// </summary>
        private VpnConnectionCounters? _statistics;

        public HydraConnectionInfo([NotNull] AFVpn host, [NotNull] ExtProc.Hydra.NetworkDeviceInfo info)
        {
            Check.NotNull(host, nameof(host));

            _host = host;
            PrimaryNetworkAdapterId = (NetworkInterfaceIndex)info.PrimaryAdapterIndex;
            // A host that reports no virtual adapter gets NetworkInterfaceIndex.Unknown.
            VirtualNetworkAdapterId = (NetworkInterfaceIndex)(info.VirtualAdapterIndex ?? (int)NetworkInterfaceIndex.Unknown);
            SessionId = host.QuerySessionId();
            VersionInfo = host.QueryVersionInfo();

            // Takes the first address of the first connected host; with no connected addresses (or
            // no list of them) the endpoint becomes IPAddress.Any. The port is fixed at 443.
            var remoteIpAddress = host.QueryConnectionInfo().Connected?.SelectMany(domainInfo => domainInfo.Addresses ?? new ExtProc.Hydra.IPConnInfo[0]).FirstOrDefault().Address ?? IPAddress.Any;
            ServerEndPoint = new IPEndPoint(remoteIpAddress, 443);

            _host.TrafficChanged += HostOnTrafficChanged;
        }

        public Version VersionInfo { get; }

        public Guid SessionId { get; }

        public NetworkInterfaceIndex PrimaryNetworkAdapterId { get; }

        public NetworkInterfaceIndex VirtualNetworkAdapterId { get; }

        public IPEndPoint ServerEndPoint { get; }

        public void Dispose()
        {
            _host.TrafficChanged -= HostOnTrafficChanged;
        }

        /// <summary>
        /// Returns the latest counters pushed by the host, without querying it.
        /// </summary>
        public VpnConnectionCounters? GetStatistics()
        {
            return _statistics;
        }

        private void HostOnTrafficChanged(object sender, ValueEventArgs<TrafficCounters> e)
        {
            _statistics = new VpnConnectionCounters(e.Value.Rx, e.Value.Tx);
        }
    }
}
