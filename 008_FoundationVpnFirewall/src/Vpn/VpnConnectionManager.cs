using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Networking;
using Foundation.Networking.Vpn;
using Foundation.Vpn.Networking;
using NLog;

namespace Foundation.Vpn
{
    /// <summary>
    /// One connection at a time through the registered protocols. Connects and disconnects run one
    /// after another; a disconnect cancels a connect in progress first. While connected it polls the
    /// connection's counters every second. A connection that breaks is torn down before
    /// ConnectionBroken is raised. On connect the adapters are taken from the connection, traffic
    /// counts as diverted, then the state is Connected; on disconnect the reverse.
    /// </summary>
    internal sealed class VpnConnectionManager : IVpnConnectionManager, IVpnStateInfo, INetworkStateAwareness, INetworkAdapterInfoService,
                                                 IVpnSessionStatistics, IVpnSessionEvents, IAsyncDisposable
    {
        internal static TimeSpan StatisticsInterval = TimeSpan.FromSeconds(1);

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IReadOnlyList<IVpnProtocol> _protocols;
        private readonly TrafficDivertedValue _trafficDiverted;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly object _sync = new object();

        private CancellationTokenSource _connectCancellation;
        private IVpnConnection _connection;
        private Timer _statisticsTimer;
        private VpnConnectionCounters _counters;
        private volatile VpnState _state = VpnState.Disconnected;
        private volatile bool _isTrafficDiverted;

        public VpnConnectionManager([NotNull] IEnumerable<IVpnProtocol> protocols, [NotNull] TrafficDivertedValue trafficDiverted)
        {
            _protocols = Check.NotNull(protocols, nameof(protocols)).ToArray();
            _trafficDiverted = Check.NotNull(trafficDiverted, nameof(trafficDiverted));
        }

        public event EventHandler<ValueEventArgs<VpnState>> StateChanged;
        public event EventHandler<ValueEventArgs<bool>> IsTrafficDivertedChanged;
        public event EventHandler<ValueEventArgs<VpnConnectionCounters>> CountersChanged;
        public event EventHandler<ConnectionBrokenEventArgs> ConnectionBroken;

        public IReadOnlyList<string> Protocols => _protocols.Select(x => x.Name).ToArray();

        public VpnState State => _state;

        public bool IsTrafficDiverted => _isTrafficDiverted;

        public IVpnConnectionInfo ConnectionInfo => _state == VpnState.Connected ? Volatile.Read(ref _connection)?.Info : null;

        public VpnConnectionLog LastConnectionLog { get; private set; }

        public NetworkInterfaceIndex TunnelAdapterInterfaceIndex { get; private set; } = NetworkInterfaceIndex.Unknown;

        public NetworkInterfaceIndex PrimaryAdapterInterfaceIndex { get; private set; } = NetworkInterfaceIndex.Unknown;

        public VpnConnectionCounters Counters
        {
            get
            {
                lock (_sync)
                {
                    return _counters;
                }
            }
        }

        public async Task ConnectAsync(string protocol, VpnOptions options, ConnectionReportProperties reportProperties, CancellationToken cancellationToken)
        {
            Check.NotNull(protocol, nameof(protocol));
            Check.NotNull(options, nameof(options));
            Check.NotNull(reportProperties, nameof(reportProperties));

            var vpnProtocol = _protocols.FirstOrDefault(x => string.Equals(x.Name, protocol, StringComparison.OrdinalIgnoreCase)) ??
                              throw new VpnConfigurationException($"No VPN protocol '{protocol}' is registered.");

            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                await _gate.WaitAsync(cancellation.Token).ConfigureAwait(false);
                lock (_sync)
                {
                    _connectCancellation = cancellation;
                }

                try
                {
                    await TearDownAsync(true).ConfigureAwait(false);
                    await ConnectCoreAsync(vpnProtocol, options, reportProperties, cancellation.Token).ConfigureAwait(false);
                }
                finally
                {
                    lock (_sync)
                    {
                        _connectCancellation = null;
                    }

                    _gate.Release();
                }
            }
        }

        public async Task DisconnectAsync()
        {
            lock (_sync)
            {
                _connectCancellation?.Cancel();
            }

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await TearDownAsync(true).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                await DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to disconnect on dispose.");
            }
        }

        /// <summary>Reads the connection's counters now, raising CountersChanged if they changed.</summary>
        internal void RefreshStatistics()
        {
            var counters = Volatile.Read(ref _connection)?.Info.GetStatistics();
            if (counters == null)
            {
                return;
            }

            lock (_sync)
            {
                if (_counters.Equals(counters.Value))
                {
                    return;
                }

                _counters = counters.Value;
            }

            Raise(CountersChanged, counters.Value);
        }

        private async Task ConnectCoreAsync(IVpnProtocol protocol, VpnOptions options, ConnectionReportProperties reportProperties, CancellationToken cancellationToken)
        {
            Logger.Info("Connecting with {0} to {1}", protocol.Name, options.VirtualLocation);
            SetState(VpnState.Connecting);
            var log = LastConnectionLog = new VpnConnectionLog(protocol.Name, options.VirtualLocation);
            IVpnConnection connection;
            try
            {
                var adapters = await protocol.GetSupportedNetworkAdaptersAsync().ConfigureAwait(false);
                var attempt = await protocol.CreateConnectionAttemptAsync(options, reportProperties, adapters).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                connection = await protocol.ConnectAsync(attempt, log, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to connect with {0}", protocol.Name);
                log.Complete();
                SetState(VpnState.Disconnected);
                throw;
            }

            lock (_sync)
            {
                _counters = default;
            }

            var info = connection.Info;
            TunnelAdapterInterfaceIndex = info.VirtualNetworkAdapterId;
            PrimaryAdapterInterfaceIndex = info.PrimaryNetworkAdapterId;
            connection.Broken += HandleBroken;
            Volatile.Write(ref _connection, connection);
            _statisticsTimer = new Timer(_ => RefreshStatistics(), null, StatisticsInterval, StatisticsInterval);

            SetTrafficDiverted(true);
            SetState(VpnState.Connected);
            Logger.Info("Connected to {0}, tunnel adapter {1}", info.ServerEndPoint, info.VirtualNetworkAdapterId);
        }

        /// <summary>Tears the current connection down, hanging up first if <paramref name="disconnect"/>. Holds the gate.</summary>
        private async Task TearDownAsync(bool disconnect)
        {
            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection == null)
            {
                return;
            }

            connection.Broken -= HandleBroken;
            _statisticsTimer?.Dispose();
            _statisticsTimer = null;
            SetState(VpnState.Disconnecting);

            ExceptionDispatchInfo failure = null;
            try
            {
                if (disconnect)
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                failure = ExceptionDispatchInfo.Capture(e);
            }

            try
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to release the connection.");
                ExceptionPolicy.ReportException(e);
            }

            TunnelAdapterInterfaceIndex = NetworkInterfaceIndex.Unknown;
            PrimaryAdapterInterfaceIndex = NetworkInterfaceIndex.Unknown;
            SetTrafficDiverted(false);
            SetState(VpnState.Disconnected);
            failure?.Throw();
        }

        private void HandleBroken(object sender, ConnectionBrokenEventArgs e)
        {
            Logger.Warn("Connection broken: {0} (reconnect: {1})", e.Info, e.ShouldReconnect);
            Task.Run(async () =>
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (!ReferenceEquals(Volatile.Read(ref _connection), sender))
                    {
                        return;
                    }

                    await TearDownAsync(false).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Logger.Warn(exception, "Failed to tear down the broken connection.");
                }
                finally
                {
                    _gate.Release();
                }

                ConnectionBroken?.Invoke(this, e);
            });
        }

        private void SetState(VpnState state)
        {
            if (_state == state)
            {
                return;
            }

            _state = state;
            Raise(StateChanged, state);
        }

        private void SetTrafficDiverted(bool value)
        {
            if (_isTrafficDiverted == value)
            {
                return;
            }

            _isTrafficDiverted = value;
            _trafficDiverted.Set(value);
            Raise(IsTrafficDivertedChanged, value);
        }

        /// <summary>Calls every subscriber; one that throws is reported and does not stop the rest.</summary>
        private void Raise<T>(EventHandler<ValueEventArgs<T>> handler, T value)
        {
            if (handler == null)
            {
                return;
            }

            var args = new ValueEventArgs<T>(value);
            foreach (EventHandler<ValueEventArgs<T>> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(this, args);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "A {0} subscriber failed.", typeof(T).Name);
                    ExceptionPolicy.ReportException(e);
                }
            }
        }
    }
}
