using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;

namespace Foundation.Vpn
{
    /// <summary>A VPN protocol the connection manager offers (IPsec, Hydra, …).</summary>
    public interface IVpnProtocol
    {
        /// <summary>The protocol's name, as callers of the connection manager choose it.</summary>
        string Name { get; }

        /// <summary>The adapters on this machine the protocol can connect through.</summary>
        Task<IReadOnlyCollection<NetworkAdapter>> GetSupportedNetworkAdaptersAsync();

        /// <summary>Everything one connect needs (server, credentials, configuration), loaded now.</summary>
        Task<IVpnConnectionAttemptInfo> CreateConnectionAttemptAsync(VpnOptions options, ConnectionReportProperties reportProperties, IEnumerable<NetworkAdapter> adaptersToUse);

        /// <summary>Connects with the attempt; the log consumer gets the attempt's entries, then Complete.</summary>
        Task<IVpnConnection> ConnectAsync(IVpnConnectionAttemptInfo connectionAttemptInfo, IVpnConnectionLogConsumer connectionLogConsumer, CancellationToken cancellationToken);
    }

    /// <summary>An established connection. Disposing it releases what the protocol holds for it.</summary>
    public interface IVpnConnection : IDisposable, IAsyncDisposable
    {
        IVpnConnectionInfo Info { get; }

        /// <summary>Raised when the connection drops without DisconnectAsync.</summary>
        event EventHandler<ConnectionBrokenEventArgs> Broken;

        Task DisconnectAsync();
    }

    public interface IVpnConnectionInfo : IDisposable
    {
        Version VersionInfo { get; }

        Guid SessionId { get; }

        /// <summary>The physical adapter the tunnel runs over.</summary>
        NetworkInterfaceIndex PrimaryNetworkAdapterId { get; }

        /// <summary>The tunnel's own adapter; Unknown when there is none to be found.</summary>
        NetworkInterfaceIndex VirtualNetworkAdapterId { get; }

        IPEndPoint ServerEndPoint { get; }

        /// <summary>The traffic counters; null while the protocol has reported none.</summary>
        VpnConnectionCounters? GetStatistics();
    }

    public interface IVpnConnectionAttemptInfo
    {
        VpnOptions Options { get; }

        string Protocol { get; }

        VpnConnectionProperties Properties { get; }

        /// <summary>The service-discovery content the attempt was built from.</summary>
        DynamicBag Configuration { get; }

        /// <summary>Whether the configuration is the unified service-discovery form.</summary>
        bool UnifiedSd { get; }

        IReadOnlyCollection<NetworkAdapter> NetworkAdapters { get; }
    }

    /// <summary>Takes the entries of one connection attempt; Complete ends the attempt's log.</summary>
    public interface IVpnConnectionLogConsumer
    {
        void AddEntry([NotNull] VpnConnectionLogEntry entry);

        void Complete();
    }

    public enum VpnProtocol
    {
        Hydra,
        IPSec
    }

    /// <summary>One server tried during a connection attempt.</summary>
    public sealed class VpnConnectionLogEntry
    {
        /// <summary>An entry of a Hydra attempt: the helper's error and per-address state.</summary>
        public VpnConnectionLogEntry(string host, int error, IPAddress address, int port, int state, int detail)
            : this(host, VpnProtocol.Hydra, error, address, port, state, detail)
        {
        }

        /// <summary>An entry of an attempt of the protocol: state 0 connected, 1 failed.</summary>
        public VpnConnectionLogEntry(string host, VpnProtocol protocol, IPAddress address, int port, int state, int detail)
            : this(host, protocol, 0, address, port, state, detail)
        {
        }

        private VpnConnectionLogEntry(string host, VpnProtocol protocol, int error, IPAddress address, int port, int state, int detail)
        {
            Host = host;
            Protocol = protocol;
            Error = error;
            Address = address ?? IPAddress.Any;
            Port = port;
            State = state;
            Detail = detail;
        }

        public string Host { get; }
        public VpnProtocol Protocol { get; }
        public int Error { get; }
        public IPAddress Address { get; }
        public int Port { get; }
        public int State { get; }
        public int Detail { get; }

        public override string ToString() => $"{Protocol} {Host} {Address}:{Port} error={Error} state={State} detail={Detail}";
    }

    public sealed class ConnectionBrokenEventArgs : EventArgs
    {
        public ConnectionBrokenEventArgs(bool shouldReconnect, string info)
        {
            ShouldReconnect = shouldReconnect;
            Info = info;
        }

        /// <summary>Whether the protocol expects a new connect to succeed.</summary>
        public bool ShouldReconnect { get; }

        public string Info { get; }
    }

    /// <summary>What the caller asks a connect for.</summary>
    public sealed class VpnOptions
    {
        public VpnOptions([NotNull] VpnLocation virtualLocation)
        {
            VirtualLocation = Check.NotNull(virtualLocation, nameof(virtualLocation));
        }

        public VpnLocation VirtualLocation { get; }

        /// <summary>An identity to connect with as is; null has the protocol build one.</summary>
        public string? AuthorizationString { get; set; }
    }

    /// <summary>Why a connect is made, for the reports about it.</summary>
    public sealed class ConnectionReportProperties
    {
        public ConnectionReportProperties(string reason)
        {
            Reason = reason ?? string.Empty;
        }

        public string Reason { get; }
    }

    public sealed class VpnConnectionProperties
    {
        public ConnectionReportProperties ReportProperties { get; set; }
    }

    /// <summary>Bytes received and transmitted through the tunnel.</summary>
    public readonly struct VpnConnectionCounters : IEquatable<VpnConnectionCounters>
    {
        public VpnConnectionCounters(long rx, long tx)
        {
            Rx = rx;
            Tx = tx;
        }

        public long Rx { get; }
        public long Tx { get; }

        public void Deconstruct(out long rx, out long tx)
        {
            rx = Rx;
            tx = Tx;
        }

        public bool Equals(VpnConnectionCounters other) => Rx == other.Rx && Tx == other.Tx;
        public override bool Equals(object obj) => obj is VpnConnectionCounters other && Equals(other);
        public override int GetHashCode() => unchecked((int) Rx * 397 ^ (int) Tx);
        public override string ToString() => $"rx={Rx} tx={Tx}";
    }

    public enum VpnState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public interface IVpnStateInfo
    {
        VpnState State { get; }

        event EventHandler<ValueEventArgs<VpnState>> StateChanged;
    }

    public interface IVpnSessionStatistics
    {
        /// <summary>The current connection's counters; zero before its first report.</summary>
        VpnConnectionCounters Counters { get; }

        event EventHandler<ValueEventArgs<VpnConnectionCounters>> CountersChanged;
    }

    public interface IVpnSessionEvents
    {
        /// <summary>The connection dropped without a disconnect; it is torn down before this is raised.</summary>
        event EventHandler<ConnectionBrokenEventArgs> ConnectionBroken;
    }

    /// <summary>Connects and disconnects through the registered protocols, one connection at a time.</summary>
    public interface IVpnConnectionManager
    {
        /// <summary>The names of the registered protocols, in registration order.</summary>
        IReadOnlyList<string> Protocols { get; }

        VpnState State { get; }

        /// <summary>The current connection's info; null unless connected.</summary>
        IVpnConnectionInfo ConnectionInfo { get; }

        /// <summary>The log of the last connection attempt; null before the first.</summary>
        VpnConnectionLog LastConnectionLog { get; }

        /// <summary>
        /// Connects with the named protocol, replacing any current connection. Throws what the
        /// protocol throws (VpnException and its kinds); the state is then Disconnected again.
        /// </summary>
        Task ConnectAsync([NotNull] string protocol, [NotNull] VpnOptions options, [NotNull] ConnectionReportProperties reportProperties, CancellationToken cancellationToken);

        /// <summary>Cancels a connect in progress, or disconnects the current connection.</summary>
        Task DisconnectAsync();
    }
}
