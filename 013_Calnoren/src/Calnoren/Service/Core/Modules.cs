namespace Calnoren.Service.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Serialization;
    using Foundation.Common.Vpn;
    using Foundation.Composition;
    using Foundation.Premium;
    using Foundation.Promotions;
    using Foundation.Sdk;
    using Foundation.Tracking;
    using Foundation.Vpn;
    using Calnoren.Common.Rpc;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Backend.Authentication;
    using Calnoren.Service.Backend.Purchase;
    using Calnoren.Service.Backend.VpnConnection;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.Management;

    /// <summary>The user is premium while the subscription's Premium package has not expired.</summary>
    internal sealed class UserStatus : IUserStatus
    {
        private readonly IValueProvider<SubscriptionStatus> _subscription;

        public UserStatus(IValueProviderCatalog catalog)
        {
            _subscription = catalog.Get<SubscriptionStatus>("SubscriptionStatus");
        }

        public bool IsPremium => _subscription.Value?.FindPackage(PackageId.Premium) is { HasExpired: false };
    }

    /// <summary>
    /// Raises an upsell request for the UI. TryRequestUpsell raises one only while no request of that
    /// kind waits for the UI's confirmation.
    /// </summary>
    internal sealed class UpsellRequestsManager : IUpsellRequestsManager
    {
        private readonly HashSet<UpsellRequest> _pending = new HashSet<UpsellRequest>();

        public event EventHandler<ValueEventArgs<UpsellRequest>> UpsellRequested;

        public void RequestUpsell(UpsellRequest request)
        {
            lock (_pending)
            {
                _pending.Add(request);
            }

            UpsellRequested?.Invoke(this, new ValueEventArgs<UpsellRequest>(request));
        }

        public void TryRequestUpsell(UpsellRequest request)
        {
            lock (_pending)
            {
                if (_pending.Contains(request))
                {
                    return;
                }
            }

            RequestUpsell(request);
        }

        public void ConfirmRequest(UpsellRequest request)
        {
            lock (_pending)
            {
                _pending.Remove(request);
            }
        }
    }

    internal sealed class PromotionsConfiguration : IPromotionsConfiguration
    {
    }

    /// <summary>The configurable properties of the service's parts, with the values set over the channel.</summary>
    internal sealed class ConfigurationManager : IConfigurationManager
    {
        private readonly ConfigurableProperty[] _properties;
        private readonly Dictionary<(Type, string), object> _values = new Dictionary<(Type, string), object>();

        public ConfigurationManager(IEnumerable<ConfigurableProperty> properties)
        {
            _properties = properties.ToArray();
        }

        public IEnumerable<ConfigurableProperty> GetAllProperties(bool sensitiveOnly)
        {
            lock (_values)
            {
                return _properties.Where(x => !sensitiveOnly || x.IsSensitive)
                                  .Select(x => _values.TryGetValue((x.Scope, x.Name), out var value) ? new ConfigurableProperty(x.Scope, x.Name, value, x.IsSensitive) : x)
                                  .ToList();
            }
        }

        public void SetPropertyValue(Type scope, string name, object value)
        {
            if (!_properties.Any(x => x.Scope == scope && x.Name == name))
            {
                throw new KeyNotFoundException($"{scope} has no configurable property {name}.");
            }

            lock (_values)
            {
                _values[(scope, name)] = value;
            }
        }
    }

    /// <summary>When the product was installed: the first start's time, kept in the service's container.</summary>
    internal sealed class InstallInfoService : IInstallInfoService
    {
        public InstallInfoService(IDataContainer container)
        {
            var services = container.Open(RegistryKeys.ServiceContainer);
            if (!services.TryRead("InstallationTime", out long ticks))
            {
                ticks = DateTimeOffset.UtcNow.UtcTicks;
                services.TryWrite("InstallationTime", ticks);
            }

            InstallationTime = new DateTimeOffset(ticks, TimeSpan.Zero);
        }

        public DateTimeOffset InstallationTime { get; }
    }

    /// <summary>Tracks the meta events (an event's metadata, a data contract's properties, or another object's) through the event tracker.</summary>
    internal sealed class MetaEventTracker : IMetaEventTracker
    {
        private readonly IEventTracker _eventTracker;

        public MetaEventTracker(IEventTracker eventTracker)
        {
            _eventTracker = eventTracker;
        }

        public void Track(object metaEvent)
        {
            switch (metaEvent)
            {
                case TrackMetadata metadata:
                    _eventTracker.Track(metadata.Name, new Dictionary<string, object>(metadata.Properties));
                    break;
                case IDataContractValues values:
                    _eventTracker.Track(values.ContractName, values.Values);
                    break;
                default:
                    // Any other event is tracked under its type's name with its public properties.
                    _eventTracker.Track(metaEvent.GetType().Name, ObjectFormatter.FormatToJson(metaEvent).FromJson<Dictionary<string, object>>());
                    break;
            }
        }
    }

    /// <summary>
    /// The VPN connection as the channel sees it, over the VPN layer's connection manager: the
    /// protocol from the general settings, the location from the virtual-location setting unless a
    /// connect names its own.
    /// </summary>
    internal sealed class VpnConnectionService : IVpnConnectionService
    {
        private readonly IVpnConnectionManager _manager;
        private readonly IVpnStateInfo _stateInfo;
        private readonly IEnumerable<IVpnProtocol> _protocols;
        private readonly IValueProvider<GeneralSettingsData> _generalSettings;
        private readonly IValueProvider<string> _virtualLocation;
        private string _preferredLocation;

        public VpnConnectionService(IVpnConnectionManager manager, IVpnStateInfo stateInfo, IEnumerable<IVpnProtocol> protocols, IValueProviderCatalog catalog, IServiceRegistry serviceRegistry)
        {
            _manager = manager;
            _stateInfo = stateInfo;
            _protocols = protocols;
            _generalSettings = catalog.Get<GeneralSettingsData>(DefaultValueKeys.GeneralSettings);
            _virtualLocation = catalog.Get<string>("VirtualLocation1");
            ServiceRegistry = serviceRegistry;
            _stateInfo.StateChanged += (s, e) =>
            {
                VpnServerNetworkSelector.CurrentVpnNetworkAdapter = e.Value == VpnState.Connected ? new VpnNetworkAdapter(_manager.ConnectionInfo.ServerEndPoint) : null;
                ConnectionStateChanged?.Invoke(this, new ValueEventArgs<ConnectionState>(Map(e.Value)));
            };
        }

        public event EventHandler<ValueEventArgs<ConnectionState>> ConnectionStateChanged;

        public ConnectionState ConnectionState => Map(_stateInfo.State);

        public IServiceRegistry ServiceRegistry { get; }

        public bool IsDisconnected() => ConnectionState == ConnectionState.Disconnected;

        public async Task Connect(string reason) => await Connect(await GetProtocolAsync().ConfigureAwait(false), reason).ConfigureAwait(false);

        public Task Connect(string protocol, string reason)
        {
            var location = Interlocked.Exchange(ref _preferredLocation, null) ?? _virtualLocation.Value;
            return _manager.ConnectAsync(protocol, new VpnOptions(new VpnLocation(location)), new ConnectionReportProperties(reason), CancellationToken.None);
        }

        public Task ConnectTo(string protocol, string location, string reason)
        {
            SetVpnConnectionPreferences(new VpnConnectionPreferences {ServerLocation = location});
            return Connect(protocol, reason);
        }

        public async Task ConnectToAsync(string location, string reason) => await ConnectTo(await GetProtocolAsync().ConfigureAwait(false), location, reason).ConfigureAwait(false);

        public Task Disconnect(string reason) => _manager.DisconnectAsync();
        public Task Disconnect(string reason, bool userInitiated, bool applyWifiSettings) => _manager.DisconnectAsync();
        public Task Disconnect(SuspendCause cause) => _manager.DisconnectAsync();
        public Task DisconnectAsync(ConnectionReason reason) => _manager.DisconnectAsync();

        /// <summary>Connects again, replacing the current connection, so a changed location or protocol takes effect.</summary>
        public Task Reconnect() => Connect("Reconnect");

        /// <summary>The general settings' protocol as the connection manager names it; Hydra when it offers no such protocol.</summary>
        public Task<string> GetProtocolAsync() =>
            Task.FromResult(_manager.Protocols.FirstOrDefault(x => string.Equals(x, _generalSettings.Value.VpnProtocol, StringComparison.OrdinalIgnoreCase)) ?? ProtocolType.Hydra);

        public IEnumerable<string> GetVpnProtocolOptions() => _manager.Protocols;

        /// <summary>The protocols that can connect through an adapter of this machine.</summary>
        public async Task<IEnumerable<string>> GetSupportedProtocolsAsync()
        {
            var supported = new List<string>();
            foreach (var protocol in _protocols)
            {
                if ((await protocol.GetSupportedNetworkAdaptersAsync().ConfigureAwait(false)).Count > 0)
                {
                    supported.Add(protocol.Name);
                }
            }

            return supported;
        }

        /// <summary>The next connect goes to the preferences' location.</summary>
        public void SetVpnConnectionPreferences(VpnConnectionPreferences preferences) => _preferredLocation = preferences.ServerLocation;

        private static ConnectionState Map(VpnState state) => (ConnectionState) Enum.Parse(typeof(ConnectionState), state.ToString());
    }
}
