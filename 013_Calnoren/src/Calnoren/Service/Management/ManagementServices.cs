namespace Calnoren.Service.Management
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Networking;
    using Foundation.Common.Threading;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Networking;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Rpc.Imc;
    using Calnoren.Common.Wcf;

    /// <summary>
    /// Sends the service's events to every subscribed UI, to each in the order they were raised. A
    /// UI is known by its channel's session: WCF hands a new callback object to each call, so the
    /// same client subscribing again is the same target. A failure to send to one UI is reported
    /// through DispatchException with that UI as the source; the others still get the event.
    /// </summary>
    public sealed class ManagementEventAsyncBroadcaster : IDisposable
    {
        private readonly object _sync = new object();
        private readonly Dictionary<object, (IManagementEvents Events, TaskQueue Sends)> _targets = new Dictionary<object, (IManagementEvents Events, TaskQueue Sends)>();

        public event EventHandler<DispatchExceptionEventArgs> DispatchException;

        /// <summary>False when the target is already registered.</summary>
        public bool AddTarget(IManagementEvents target)
        {
            lock (_sync)
            {
                if (_targets.ContainsKey(KeyOf(target)))
                {
                    return false;
                }

                _targets.Add(KeyOf(target), (target, new TaskQueue()));
                return true;
            }
        }

        /// <summary>False when the target was not registered.</summary>
        public bool RemoveTarget(object target)
        {
            lock (_sync)
            {
                return target is IManagementEvents events && _targets.Remove(KeyOf(events));
            }
        }

        public bool IsTargetCollectionEmpty()
        {
            lock (_sync)
            {
                return _targets.Count == 0;
            }
        }

        public Task<bool> IsTargetCollectionEmptyAsync() => Task.FromResult(IsTargetCollectionEmpty());

        public void Dispose()
        {
            lock (_sync)
            {
                _targets.Clear();
            }
        }

        public void OnConnectionStateChanged(ConnectionState state) => Broadcast(x => x.OnConnectionStateChanged(state));
        public void OnVirtualLocationChanged(string location) => Broadcast(x => x.OnVirtualLocationChanged(location));
        public void OnNetworkEvent(NetworkEventArgs args) => Broadcast(x => x.OnNetworkEvent(args));
        public void OnAdapterChanged(NetworkAdapterChangedEventArgs args) => Broadcast(x => x.OnAdapterChanged(args));
        public void OnHardwareAdapterChanged(NetworkInterfaceIndex oldValue, NetworkInterfaceIndex newValue, bool sleeping) => Broadcast(x => x.OnHardwareAdapterChanged(oldValue, newValue, sleeping));
        public void OnBandwidthEvent(BandwidthEvent bandwidthEvent) => Broadcast(x => x.OnBandwidthEvent(bandwidthEvent));
        public void OnBandwidthStatusChanged(BandwidthStatus status) => Broadcast(x => x.OnBandwidthStatusChanged(status));
        public void OnBandwidthDataChanged(BandwidthData data) => Broadcast(x => x.OnBandwidthDataChanged(data));
        public void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics) => Broadcast(x => x.OnTrafficStatisticsChanged(statistics));
        public void OnSpeedChanged(double speed) => Broadcast(x => x.OnSpeedChanged(speed));
        public void OnSubscriptionChanged(SubscriptionStatus status) => Broadcast(x => x.OnSubscriptionChanged(status));
        public void OnTrialwareStatusChanged(TrialwareStatus status) => Broadcast(x => x.OnTrialwareStatusChanged(status));
        public void OnUpsellRequested(UpsellRequest request) => Broadcast(x => x.OnUpsellRequested(request));
        public void OnGdprPolicyAcceptedChanged(bool accepted) => Broadcast(x => x.OnGdprPolicyAcceptedChanged(accepted));
        public void OnDeviceHashChanged(string deviceHash) => Broadcast(x => x.OnDeviceHashChanged(deviceHash));
        public void OnNotification(NotificationMetadata notification) => Broadcast(x => x.OnNotification(notification));
        public void OnMarketingMessage(MarketingMessage message) => Broadcast(x => x.OnMarketingMessage(message));

        private void Broadcast(Action<IManagementEvents> send)
        {
            lock (_sync)
            {
                foreach (var (events, sends) in _targets.Values)
                {
                    // Each send waits for the one before it to the same target, off the raising thread.
                    sends.Enqueue(() => Task.Run(() => send(events))).ContinueWith(
                        t => DispatchException?.Invoke(this, new DispatchExceptionEventArgs(t.Exception.GetBaseException(), events)),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        private static object KeyOf(IManagementEvents target) => (target as IContextChannel)?.SessionId ?? (object) target;
    }

    public enum ServiceStateKey
    {
        IsPrimaryInterfaceValid,
        IsPrimaryWirelessNetworkSafe
    }

    /// <summary>A state of the service the UI can ask for by its key.</summary>
    public sealed class ServiceState
    {
        public ServiceState(ServiceStateKey key, IValueProvider<bool> value)
        {
            Key = key;
            Value = value;
        }

        public ServiceStateKey Key { get; }

        public IValueProvider<bool> Value { get; }

        /// <summary>The state's key as the UI asks for it.</summary>
        public Guid Id => StateIds.Of(Key);
    }

    public static class StateIds
    {
        public static Guid Of(ServiceStateKey key) => new Guid((int) key + 1, 0x5e57, 0x4a7e, 0x9c, 0x11, 0x2d, 0x7b, 0x3e, 0x51, 0x4a, 0x01);
    }

    public interface IServiceStateAggregatorInternal
    {
        void RegisterState(ServiceState state);

        /// <summary>The state's current value: KeyNotFoundException for a key no state has.</summary>
        object GetState(Guid id);
    }

    internal sealed class ServiceStateAggregator : IServiceStateAggregatorInternal
    {
        private readonly ConcurrentDictionary<Guid, ServiceState> _states = new ConcurrentDictionary<Guid, ServiceState>();

        public void RegisterState(ServiceState state) => _states[state.Id] = state;

        public object GetState(Guid id)
        {
            if (!_states.TryGetValue(id, out var state))
            {
                throw new KeyNotFoundException($"No service state has the key {id}.");
            }

            return state.Value.Value;
        }
    }

    /// <summary>A user setting: a valuable the UI reads and writes by its key.</summary>
    public sealed class UserSetting
    {
        public UserSetting(Guid key, IValuable<Bool> value)
        {
            Key = key;
            Value = value;
        }

        public Guid Key { get; }

        public IValuable<Bool> Value { get; }
    }

    public interface IUserSettingsProvider
    {
        IEnumerable<UserSetting> Query();
    }

    public interface IServiceStatesProvider
    {
        IEnumerable<ServiceState> Query();
    }

    /// <summary>The user settings the UI reads and writes by key.</summary>
    public sealed class UserSettingsManager
    {
        private readonly ConcurrentDictionary<Guid, UserSetting> _settings = new ConcurrentDictionary<Guid, UserSetting>();

        public void RegisterSetting(UserSetting setting) => _settings[setting.Key] = setting;

        /// <summary>The settings asked for, or all of them for no keys.</summary>
        public KeyedValueMetadata[] Query(Guid[] keys)
        {
            return _settings.Values.Where(x => keys == null || keys.Length == 0 || keys.Contains(x.Key))
                            .Select(x => new KeyedValueMetadata {Key = x.Key, Value = (bool) x.Value.Value})
                            .ToArray();
        }

        /// <summary>Writes each setting; an unknown key is refused.</summary>
        public void Update(KeyedValueMetadata[] values)
        {
            foreach (var value in values)
            {
                if (!_settings.TryGetValue(value.Key, out var setting))
                {
                    throw new KeyNotFoundException($"No user setting has the key {value.Key}.");
                }

                setting.Value.Value = Convert.ToBoolean(value.Value);
            }
        }
    }

    /// <summary>
    /// Whether the primary wireless network is safe, as a state of the service, and whether the user
    /// is warned on an unsafe one, as a user setting.
    /// </summary>
    public sealed class NetworkSecurityManager : IUserSettingsProvider, IServiceStatesProvider
    {
        public static readonly Guid WarnOnUnsafeNetworkKey = new Guid("0c2f6a4e-8d51-4f7a-b3e9-5a1d7c6e2b90");

        private readonly INetworkSecurityService _networkSecurityService;
        private readonly IPrimaryNetworkInterfaceProvider _primaryNetworkInterfaceProvider;
        private readonly IValuable<Bool> _warnOnUnsafeNetwork;

        public NetworkSecurityManager(INetworkSecurityService networkSecurityService, IPrimaryNetworkInterfaceProvider primaryNetworkInterfaceProvider, Foundation.Common.Data.Persistence.IDataContainer container)
        {
            _networkSecurityService = networkSecurityService;
            _primaryNetworkInterfaceProvider = primaryNetworkInterfaceProvider;
            _warnOnUnsafeNetwork = Foundation.Common.Data.Persistence.DataContainerExtensions.CreateValuable(container, "WarnOnUnsafeNetwork", Bool.True);
        }

        IEnumerable<UserSetting> IUserSettingsProvider.Query()
        {
            yield return new UserSetting(WarnOnUnsafeNetworkKey, _warnOnUnsafeNetwork);
        }

        IEnumerable<ServiceState> IServiceStatesProvider.Query()
        {
            yield return new ServiceState(ServiceStateKey.IsPrimaryWirelessNetworkSafe, ValueProvider.Create(IsPrimaryWirelessNetworkSafe));
        }

        private bool IsPrimaryWirelessNetworkSafe()
        {
            var primary = _primaryNetworkInterfaceProvider.PrimaryIPv4HardwareNetworkInterface;
            return primary == NetworkInterfaceIndex.Unknown || _networkSecurityService.IsWirelessNetworkSafe(primary.GetNetworkInterfaceGuid());
        }
    }
}
