/*
 * Describes a live IPsec connection: its session id, server endpoint, the local adapters it uses
 * and its traffic counters. The constructor finds the primary adapter by the connection's local
 * address and the virtual adapter by the entry id. When no match or no index is found, it falls
 * back to the Loopback and Unknown indexes. A watcher on the connection handle clears the
 * connected flag on disconnect. After that, GetStatistics stops querying RAS and keeps returning
 * the last counters it read.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Foundation.Annotations;
using Foundation.Common.Networking;
using Foundation.Networking;
using Foundation.Vpn.Ipsec.Ras;
using NLog;

namespace Foundation.Vpn.Ipsec
{
    internal sealed class IpsecConnectionInfo : IVpnConnectionInfo
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IConnection _connection;
        private readonly IConnectionWatcher _connectionWatcher;
        /// <summary>
        /// Last counters read successfully; keeps its default value until the first successful
        /// read.
        /// </summary>
        private VpnConnectionCounters _lastStatistics;
        private bool _isConnected;

        public IpsecConnectionInfo(
            [NotNull] IRasFactory rasFactory,
            [NotNull] IConnection connection,
            [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog)
        {
            Check.NotNull(rasFactory, nameof(rasFactory));
            Check.NotNull(connection, nameof(connection));
            Check.NotNull(networkInterfaceCatalog, nameof(networkInterfaceCatalog));

            _connection = connection;
            _connectionWatcher = rasFactory.CreateConnectionWatcher();

            SessionId = connection.CorrelationId;
            // The remote address paired with the fixed IPsec port, not with a port taken from the
            // connection.
            ServerEndPoint = new IPEndPoint(connection.RemoteEndPoint, IpsecProtocol.Port);

            var networkInterfaces = networkInterfaceCatalog.GetAllNetworkInterfaces().ToArray();
            var primaryNetworkInterface = GetPrimaryNetworkInterface(networkInterfaces, connection);
            // For example, when no interface owns the local address, or that interface has no
            // index, the result is Loopback.
            PrimaryNetworkAdapterId = (NetworkInterfaceIndex)(GetAdapterIndex(primaryNetworkInterface) ?? (int)NetworkInterfaceIndex.Loopback);

            var virtualNetworkInterface = GetVirtualNetworkInterface(networkInterfaces, connection);
            VirtualNetworkAdapterId = (NetworkInterfaceIndex)(GetAdapterIndex(virtualNetworkInterface) ?? (int)NetworkInterfaceIndex.Unknown);

            // Set before watching starts, so a disconnect reported by Watch itself is not
            // overwritten afterwards.
            _isConnected = true;

            _connectionWatcher.Disconnected += ConnectionWatcherOnDisconnected;
            _connectionWatcher.Watch(connection.Handle);
        }

        /// <summary>
        /// Builds a new Version(0, 1) on each read.
        /// </summary>
        public Version VersionInfo => new Version(0, 1);

        public Guid SessionId { get; }

        public NetworkInterfaceIndex PrimaryNetworkAdapterId { get; }

        public NetworkInterfaceIndex VirtualNetworkAdapterId { get; }

        public IPEndPoint ServerEndPoint { get; }

        private static NetworkInterface GetPrimaryNetworkInterface(NetworkInterface[] allNetworkInterfaces, IConnection connection)
        {
            try
            {
                var localEndPoint = connection.LocalEndPoint;
                // First interface with a unicast address equal to the local endpoint; null when
                // none matches.
                return allNetworkInterfaces.FirstOrDefault(networkInterface => networkInterface.GetIPProperties().UnicastAddresses.Any(
                    information => information.Address.Equals(localEndPoint)));
            }
            catch (RasException e)
            {
                // A failed LocalEndPoint read is logged and treated as no match, which leads to
                // the Loopback fallback.
                Logger.Warn(e, "Unable to retrieve LocalEndPoint");
                return null;
            }
        }

        private static NetworkInterface GetVirtualNetworkInterface(NetworkInterface[] allNetworkInterfaces, IConnection connection)
        {
            // An interface Id that is not a GUID (Mono gives the interface's name) matches nothing.
            return allNetworkInterfaces.FirstOrDefault(networkInterface => Guid.TryParse(networkInterface.Id, out var id) && id == connection.EntryId);
        }

        private static int? GetAdapterIndex(NetworkInterface networkInterface)
        {
            // Null for a missing interface or when TryGetIndex finds no index, which lets the
            // constructor apply its fallback.
            return networkInterface == null ? null : networkInterface.TryGetIndex(out var adapterIndex) ? (int?)adapterIndex : null;
        }

        /// <summary>
        /// Releases only the watcher; the connection object is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _connectionWatcher.Disconnected -= ConnectionWatcherOnDisconnected;
            _connectionWatcher.Dispose();
        }

        public VpnConnectionCounters? GetStatistics()
        {
            if (_isConnected)
            {
                // A failed read keeps the previous counters instead of failing the caller.
                try
                {
                    var refreshedStatistics = _connection.GetConnectionStatistics();
                    _lastStatistics = new VpnConnectionCounters(
                        refreshedStatistics.BytesReceived,
                        refreshedStatistics.BytesTransmitted);
                }
                catch (RasException)
                {
                    // Unable to get connection statistics
                }
                catch (ArgumentException)
                {
                }
            }

            // Also returned after a disconnect, giving the last counters read while connected.
            return _lastStatistics;
        }

        private void ConnectionWatcherOnDisconnected(object sender, EventArgs e)
        {
            _isConnected = false;
        }
    }
}
