/*
 * Implements the IPSec (IKEv2) VPN protocol over the remote access (RAS) wrappers.
 * CreateConnectionAttemptAsync loads a connection configuration, which ConnectAsync receives back
 * as the attempt info. ConnectAsync starts the needed services and replaces the single phone book
 * entry named after the product. It refuses when another tunnel is active, then dials, finds the
 * new connection by handle and wraps it in an IpsecConnection. Failure and disposal both end in
 * DisconnectAndRemoveOldEntry, and each attempt that reaches the try writes one connection log
 * entry and completes the log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Networking;
using Foundation.Common.Vpn;
using Foundation.Networking;
using Foundation.Sdk;
using Foundation.ServiceDiscovery;
using Foundation.Vpn.Identity;
using Foundation.Vpn.Ipsec.Ras;
using NLog;

namespace Foundation.Vpn.Ipsec
{
    internal sealed class IpsecProtocol : IVpnProtocol
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Name fragment used to recognise adapters in GetSupportedNetworkAdaptersAsync and the
        /// device name given to each new phone book entry.
        /// </summary>
        public const string DeviceName = "(IKEv2)";
        public const string ProtocolName = "IPSec";
        public const string AdapterServiceName = "RasAgileVpn";
        public const int Port = 500;

        private readonly IAuthorizationStringBuilderFactory _authorizationStringBuilderFactory;
        private readonly IpsecServerCatalog _serverCatalog;
        private readonly IRasFactory _rasFactory;
        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;
        private readonly IEntryCatalog _entryCatalog;

        /// <summary>
        /// One entry name is shared by all attempts, so creating an entry first removes the one a
        /// previous attempt left.
        /// </summary>
        private readonly string _profileName;

        public IpsecProtocol(
            [NotNull] IAuthorizationStringBuilderFactory authorizationStringBuilderFactory,
            [NotNull] IpsecServerCatalog serverCatalog,
            [NotNull] IRasFactory rasFactory,
            [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog,
            [NotNull] IProductInstance productInstance)
        {
            Check.NotNull(authorizationStringBuilderFactory, nameof(authorizationStringBuilderFactory));
            Check.NotNull(serverCatalog, nameof(serverCatalog));
            Check.NotNull(rasFactory, nameof(rasFactory));
            Check.NotNull(networkInterfaceCatalog, nameof(networkInterfaceCatalog));
            Check.NotNull(productInstance, nameof(productInstance));

            _authorizationStringBuilderFactory = authorizationStringBuilderFactory;
            _serverCatalog = serverCatalog;
            _networkInterfaceCatalog = networkInterfaceCatalog;

            _rasFactory = rasFactory;
            _entryCatalog = _rasFactory.CreateEntryCatalog();

            _profileName = productInstance.PrimaryCanonicalName;
        }

        public string Name => ProtocolName;

        private static IVpnConnectionLogConsumer FillConnectionLog(
            IVpnConnectionLogConsumer connectionLogConsumer, string serverDomain, IConnection? connection = null)
        {
            IPAddress GetIPAddress()
            {
                try
                {
                    // Reading the remote end point can throw RasException; both that and a null
                    // connection log IPAddress.Any.
                    return connection?.RemoteEndPoint ?? IPAddress.Any;
                }
                catch (RasException)
                {
                    return IPAddress.Any;
                }
            }

            var ipAddress = GetIPAddress();

            // Priority is 0 for a made connection and 1 for a failed attempt, where the connection
            // is null.
            var priority = connection == null ? 1 : 0;
            connectionLogConsumer.AddEntry(new VpnConnectionLogEntry(serverDomain, VpnProtocol.IPSec, ipAddress,
                Port, priority, 0));

            return connectionLogConsumer;
        }

        internal static IEnumerable<string> EnumerateRequiredServices()
        {
            yield return "RasMan";

            // https://technet.microsoft.com/en-us/library/dd469790.aspx
            yield return "IKEEXT"; // IKE and AuthIP IPsec Keying Modules

            yield return AdapterServiceName;
        }

        private static void EnsureRequiredServicesRunning()
        {
            foreach (var serviceName in EnumerateRequiredServices())
            {
                // Services are started one by one; an exception from any start stops the loop, and
                // ConnectAsync's catch then cleans up.
                RasServiceConfiguration.EnsureServiceStarted(serviceName);
            }
        }

        public Task<IReadOnlyCollection<NetworkAdapter>> GetSupportedNetworkAdaptersAsync()
        {
            try
            {
                // Adapters match by service name or by a name containing DeviceName, so either
                // check alone is enough; the work is synchronous and the task is already complete.
                return Task.FromResult<IReadOnlyCollection<NetworkAdapter>>(
                    NetworkAdapterManager
                        .EnumerateNetworkAdapters(adapter => adapter.ServiceName == AdapterServiceName ||
                                                             adapter.Name.Contains(DeviceName))
                        .ToImmutableArray());
            }
            catch (NetworkAdapterException e)
            {
                Logger.Warn(e, "Failed to EnumerateNetworkAdapters");
                return Task.FromResult<IReadOnlyCollection<NetworkAdapter>>(new NetworkAdapter[0]);
            }
        }

        public async Task<IVpnConnectionAttemptInfo> CreateConnectionAttemptAsync(VpnOptions options,
            ConnectionReportProperties reportProperties, IEnumerable<NetworkAdapter> adaptersToUse)
        {
            Check.NotNull(options, nameof(options));
            Check.NotNull(reportProperties, nameof(reportProperties));
            Check.NotNull(adaptersToUse, nameof(adaptersToUse));

            var connectionProperties = new VpnConnectionProperties
            {
                ReportProperties = reportProperties
            };

            // The configuration object itself is returned as the attempt info; ConnectAsync casts
            // it back, so only attempts made by this class can be passed there.
            var connectionConfiguration = new IpsecConnectionConfiguration(_authorizationStringBuilderFactory,
                _serverCatalog, adaptersToUse.ToImmutableArray());
            // Loading cannot be cancelled, as it is given CancellationToken.None.
            await connectionConfiguration.LoadConfigurationAsync(options, connectionProperties,
                    System.Threading.CancellationToken.None)
                .ConfigureAwait(false);

            return connectionConfiguration;
        }

        public async Task<IVpnConnection> ConnectAsync(IVpnConnectionAttemptInfo connectionAttemptInfo,
            IVpnConnectionLogConsumer connectionLogConsumer, System.Threading.CancellationToken cancellationToken)
        {
            Check.NotNull(connectionAttemptInfo, nameof(connectionAttemptInfo));
            Check.NotNull(connectionLogConsumer, nameof(connectionLogConsumer));

            // Any other IVpnConnectionAttemptInfo type makes this cast throw InvalidCastException
            // before the try, so no log entry is written and Complete is not called.
            var configuration = (IpsecConnectionConfiguration)connectionAttemptInfo;

            try
            {
                EnsureRequiredServicesRunning();

                // Inside the try, so a failed service start, a failed entry or a conflict is logged,
                // completes the log and leaves no entry behind.
                var entry = await EnsureDialEntry(configuration.Domain)
                    .ConfigureAwait(false);

                // Checked after the new entry exists, so on a conflict the catch removes that
                // fresh entry again.
                if (_networkInterfaceCatalog.HasActiveTunnelConnections())
                {
                    throw new VpnAdapterException(NetworkAdapterStatus.Conflict);
                }

                ConnectionHandle connectionHandle;
                // The dialer is disposed once the connection is found or an exception leaves the
                // block; the returned IpsecConnection is not given the dialer.
                using (var dialer = new Dialer(_rasFactory))
                {
                    connectionHandle = await dialer.DialAsync(entry, configuration.Credentials, cancellationToken)
                        .ConfigureAwait(false);
                    
                    // A cancellation arriving after dialing completes still aborts, and the catch
                    // then hangs up and removes the entry.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The connection is looked up in a fresh catalog by the handle the dial
                    // returned; no match is treated as a failure.
                    var connection = _rasFactory.CreateConnectionCatalog().EnumerateActiveConnections()
                        .FirstOrDefault(activeConnection => activeConnection.Handle == connectionHandle);

                    if (connection == null)
                    {
                        throw new VpnException("Can not find connection in active connections list");
                    }

                    FillConnectionLog(connectionLogConsumer, configuration.Domain, connection);

                    // OnConnectionDisposedAsync is handed over so disposing the connection hangs
                    // up and removes the shared entry.
                    return new IpsecConnection(_rasFactory, connection, _networkInterfaceCatalog, OnConnectionDisposedAsync);
                }
            }
            catch
            {
                // A failed attempt is logged with IPAddress.Any and priority 1 before cleanup, so
                // the log gets an entry even when the exception came from the dial.
                FillConnectionLog(connectionLogConsumer, configuration.Domain, null);
                await DisconnectAndRemoveOldEntry().ConfigureAwait(false);
                throw;
            }
            finally
            {
                // Runs on success and failure alike, after the log entry has been added.
                connectionLogConsumer.Complete();
            }
        }

        private async Task<IEntry> EnsureDialEntry(string serverDomain)
        {
            try
            {
                // Any existing entry and its active connection are removed first, so AddVpnEntry
                // starts with no entry of that name.
                await DisconnectAndRemoveOldEntry().ConfigureAwait(false);
                return CreateNewEntry(serverDomain);
            }
            catch (RasException e)
            {
                throw e.ToVpnException();
            }
        }

        private IEntry CreateNewEntry(string serverDomain)
        {
            Logger.Trace("Creating new phone book entry " + _profileName);

            return _entryCatalog.AddVpnEntry(_profileName, DeviceName, serverDomain);
        }

        private async Task DisconnectAndRemoveOldEntry()
        {
            // Nothing to do when no entry by the profile name exists.
            if (!_entryCatalog.TryGetEntry(_profileName, out var entry)) return;

            // The active connection is matched by entry id, then hung up and awaited before the
            // entry is removed.
            var connection = _rasFactory.CreateConnectionCatalog().EnumerateActiveConnections()
                .FirstOrDefault(x => x.EntryId == entry.Id);

            if (connection != null)
            {
                Logger.Trace("Hang up active connection " + _profileName);
                await connection.HangUp().ConfigureAwait(false);
            }

            Logger.Trace("Removing existing phone book entry " + _profileName);
            _entryCatalog.RemoveEntry(_profileName);
        }

        private async Task OnConnectionDisposedAsync()
        {
            try
            {
                await DisconnectAndRemoveOldEntry().ConfigureAwait(false);
            }
            catch (RasException e)
            {
                // RAS errors during cleanup on dispose are only logged as warnings, not thrown to
                // the disposer.
                Logger.Warn(e, "Failed to purge phone book entry.");
            }
        }
    }
}
