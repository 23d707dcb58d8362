using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Common.Threading;
using Foundation.ExtProc.Hydra;
using Foundation.ExtProc.Hydra.ComTypes;
using Foundation.Sdk.Features;
using Foundation.Vpn.Firewall.BypassDomains;
using Foundation.Vpn.Firewall.PreventIPLeak;
using Foundation.Vpn.Identity;
using NLog;

namespace Foundation.Vpn.Hydra
{
    /// <summary>
    /// The Hydra protocol. An attempt takes the configuration service discovery serves for the
    /// location (validated). A connect puts the identity and the user's bypass domains into it,
    /// launches the helper (IHydraLauncher), hands it its storage folder and the configuration, sets
    /// up its network device, permits its process, adapter and sockets in the firewall, turns on
    /// IP-leak prevention (feature HydraPreventIPLeak; in the helper and, for the connection, in the
    /// domain bypass) and the socket and traffic audits, starts it and waits until it reports
    /// Connected. Any failure stops the helper, withdraws the permits and completes the log.
    /// </summary>
    internal sealed class HydraProtocol : IVpnProtocol
    {
        public const string ProtocolName = "Hydra";

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IHydraConfigurationFactory _configurationFactory;
        private readonly IHydraLauncher _launcher;
        private readonly ISupportedNetworkDevicesProvider _supportedNetworkDevices;
        private readonly IHydraConsumeFirewallRules _firewallRules;
        private readonly IAuthorizationStringBuilderFactory _authorizationStringBuilderFactory;
        private readonly IFeatureManager _featureManager;
        private readonly IBypassDomainsSettings _bypassDomainsSettings;
        private readonly IPreventIPLeakFirewallModuleProperties _preventIPLeakFirewallModuleProperties;

        public HydraProtocol(
            [NotNull] IHydraConfigurationFactory configurationFactory,
            [NotNull] IHydraLauncher launcher,
            [NotNull] ISupportedNetworkDevicesProvider supportedNetworkDevices,
            [NotNull] IHydraConsumeFirewallRules firewallRules,
            [NotNull] IAuthorizationStringBuilderFactory authorizationStringBuilderFactory,
            [NotNull] IFeatureManager featureManager,
            [NotNull] IBypassDomainsSettings bypassDomainsSettings,
            [NotNull] IPreventIPLeakFirewallModuleProperties preventIPLeakFirewallModuleProperties)
        {
            _configurationFactory = Check.NotNull(configurationFactory, nameof(configurationFactory));
            _launcher = Check.NotNull(launcher, nameof(launcher));
            _supportedNetworkDevices = Check.NotNull(supportedNetworkDevices, nameof(supportedNetworkDevices));
            _firewallRules = Check.NotNull(firewallRules, nameof(firewallRules));
            _authorizationStringBuilderFactory = Check.NotNull(authorizationStringBuilderFactory, nameof(authorizationStringBuilderFactory));
            _featureManager = Check.NotNull(featureManager, nameof(featureManager));
            _bypassDomainsSettings = Check.NotNull(bypassDomainsSettings, nameof(bypassDomainsSettings));
            _preventIPLeakFirewallModuleProperties = Check.NotNull(preventIPLeakFirewallModuleProperties, nameof(preventIPLeakFirewallModuleProperties));
        }

        public string Name => ProtocolName;

        /// <summary>The adapters whose driver is one the helper supports; none when they cannot be listed.</summary>
        public Task<IReadOnlyCollection<NetworkAdapter>> GetSupportedNetworkAdaptersAsync()
        {
            var supported = _supportedNetworkDevices.SupportedNetworkDevices;
            try
            {
                return Task.FromResult<IReadOnlyCollection<NetworkAdapter>>(
                    NetworkAdapterManager.EnumerateNetworkAdapters(x => supported.Contains(x.ServiceName, StringComparer.OrdinalIgnoreCase)).ToImmutableArray());
            }
            catch (NetworkAdapterException e)
            {
                Logger.Warn(e, "Failed to enumerate network adapters");
                return Task.FromResult<IReadOnlyCollection<NetworkAdapter>>(new NetworkAdapter[0]);
            }
        }

        public async Task<IVpnConnectionAttemptInfo> CreateConnectionAttemptAsync(VpnOptions options, ConnectionReportProperties reportProperties, IEnumerable<NetworkAdapter> adaptersToUse)
        {
            Check.NotNull(options, nameof(options));
            Check.NotNull(reportProperties, nameof(reportProperties));
            Check.NotNull(adaptersToUse, nameof(adaptersToUse));

            var configuration = await _configurationFactory.Create(options.VirtualLocation, CancellationToken.None).ConfigureAwait(false);
            configuration.Validate();

            var properties = new VpnConnectionProperties {ReportProperties = reportProperties};
            return new HydraConnectionAttemptInfo(configuration, options, properties, adaptersToUse.ToImmutableArray());
        }

        public async Task<IVpnConnection> ConnectAsync(IVpnConnectionAttemptInfo connectionAttemptInfo, IVpnConnectionLogConsumer connectionLogConsumer, CancellationToken cancellationToken)
        {
            Check.NotNull(connectionAttemptInfo, nameof(connectionAttemptInfo));
            Check.NotNull(connectionLogConsumer, nameof(connectionLogConsumer));
            var attempt = connectionAttemptInfo as HydraConnectionAttemptInfo ??
                          throw new ArgumentException("Not an attempt of the Hydra protocol.", nameof(connectionAttemptInfo));

            var configuration = attempt.HydraConfiguration;
            AFVpn host = null;
            HydraFirewallRuleProducer firewallRules = null;
            var connected = false;
            try
            {
                configuration.AuthorizationString = attempt.Options.AuthorizationString ?? BuildAuthorizationString(attempt);
                configuration.SetBypassDomains(_bypassDomainsSettings.DomainsToBypass.ToList());
                cancellationToken.ThrowIfCancellationRequested();

                host = await AFVpn.Connect(_launcher, configuration.RpcTimeout).ConfigureAwait(false);
                Logger.Info("Launched {0}", host);

                host.AssignIsolatedStoragePath(_launcher.GetIsolatedStoragePath());
                host.AssignConfiguration(configuration.ToString(false));
                var networkDevice = host.InitNetworkDevice(NetworkDevice.Tap, _supportedNetworkDevices.SupportedNetworkDevices.ToArray());
                Logger.Info("Network device {0}", networkDevice);

                firewallRules = new HydraFirewallRuleProducer(host, networkDevice, _firewallRules);
                _preventIPLeakFirewallModuleProperties.Enabled = _featureManager.IsFeatureEnabled(HydraFeature.HydraPreventIPLeak);
                host.EnableIPLeakPreventionPolicy(_preventIPLeakFirewallModuleProperties.Enabled);
                host.EnableAuditOutstandingSockets(true);
                host.EnableAuditTraffic(true);

                await StartAsync(host, cancellationToken).ConfigureAwait(false);

                // From here the connection owns the helper and the permits; it completes the log.
                var connection = new HydraConnection(host, networkDevice, connectionLogConsumer, () =>
                {
                    firewallRules.Dispose();
                    _preventIPLeakFirewallModuleProperties.Enabled = false;
                });
                connected = true;
                return connection;
            }
            catch (ExtProcException e)
            {
                throw new VpnException(e.Message, e);
            }
            finally
            {
                if (!connected)
                {
                    firewallRules?.Dispose();
                    _preventIPLeakFirewallModuleProperties.Enabled = false;
                    if (host != null)
                    {
                        await StopAsync(host).ConfigureAwait(false);
                    }

                    connectionLogConsumer.Complete();
                }
            }
        }

        private string BuildAuthorizationString(HydraConnectionAttemptInfo attempt)
        {
            using (var builder = _authorizationStringBuilderFactory.Create(attempt.Options, attempt.Properties))
            {
                return builder.Protocol(Protocol.Hydra).Build();
            }
        }

        /// <summary>Starts the tunnel and waits for Connected; an error or the helper's exit first fails the connect.</summary>
        private static async Task StartAsync(AFVpn host, CancellationToken cancellationToken)
        {
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var connected = TaskServices.WaitForEventAsync<ValueEventArgs<OperationalState>>(
                    handler => host.StateChanged += handler, handler => host.StateChanged -= handler, e => e.Value == OperationalState.Connected, stop.Token);
                var failed = TaskServices.WaitForEventAsync<ValueEventArgs<OperationalError>>(
                    handler => host.ErrorOccurred += handler, handler => host.ErrorOccurred -= handler, stop.Token);

                host.Start();
                var first = await Task.WhenAny(connected, failed, host.Exhausted).ConfigureAwait(false);
                stop.Cancel();
                cancellationToken.ThrowIfCancellationRequested();

                if (first == failed)
                {
                    throw new VpnException("Hydra failed to connect: " + failed.Result.Value);
                }

                if (first == host.Exhausted)
                {
                    throw new ExtProcException("The process exited while connecting; exit code " + host.Exhausted.Result);
                }
            }
        }

        private static async Task StopAsync(AFVpn host)
        {
            try
            {
                await host.Stop(-1).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to stop {0}", host);
            }

            host.Dispose();
        }
    }
}
