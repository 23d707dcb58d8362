/*
 * Keeps a firewall module's rules in step with the VPN's state: permitted sockets, permitted
 * network adapters and permitted processes. Each source has its own rule list and lock. A change
 * to a source updates that list, then UpdateRules joins all three into FilteringRules and asks the
 * context to apply them. Socket and adapter permits are ignored until OnInitialize sets the
 * initialized flag, and OnCleanup clears it again. When an address changes on a permitted adapter,
 * the handler rebuilds the adapter rules so they follow the adapter's current addresses.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Foundation.Annotations;
using Foundation.Firewall.Rules;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Extensions;
using Foundation.Common.Networking;
using Foundation.Firewall.Modules;
using Foundation.Networking;
using Foundation.Networking.UnicastIPAddress;
using NLog;

#endregion

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraFirewallModule : FirewallModuleBase, IHydraConsumeFirewallRules
    {
        #region Instance Values

        /// <summary>
        /// Used as a set: the keys are the permitted sockets, and UpdateTransportPermits reads only
        /// the keys. The concurrent dictionary lets PermitSocket and ForbidSocket change it without
        /// taking a lock.
        /// </summary>
        private readonly ConcurrentDictionary<SocketInfo, bool> _permittedSockets = new ConcurrentDictionary<SocketInfo, bool>();
        /// <summary>
        /// Guarded by _virtualAdapterPermitRulesLocker, both when it is changed and when
        /// UpdateAdapterPermitRules walks it.
        /// </summary>
        private readonly HashSet<NetworkInterfaceIndex> _permittedInterfaces = new HashSet<NetworkInterfaceIndex>();

        /// <summary>
        /// Socket and adapter lists are rebuilt in full by their update methods, while the process
        /// list is edited in place; UpdateRules only ever reads copies of them.
        /// </summary>
        private readonly List<FilteringRule> _transportPermitRules = new List<FilteringRule>();
        private readonly List<FilteringRule> _virtualAdapterPermitRules = new List<FilteringRule>();
        private readonly List<FilteringRule> _processPermitRules = new List<FilteringRule>();

        /// <summary>
        /// One lock per rule list. Where locks nest, as in UpdateRules and the address-change
        /// handler, the adapter lock is always the outer one.
        /// </summary>
        private readonly object _transportPermitRulesLocker = new object();
        private readonly object _virtualAdapterPermitRulesLocker = new object();
        private readonly object _processPermitRulesLocker = new object();

        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;
        private readonly IUnicastIPAddressNotificationSource _unicastIPAddressNotificationSource;

        /// <summary>
        /// Set by OnInitialize and cleared by OnCleanup; while false, PermitSocket, ForbidSocket
        /// and PermitNetworkAdapter return without touching any rules.
        /// </summary>
        private bool _isInitialized;

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Instance Members

        public HydraFirewallModule
        (
            INetworkInterfaceCatalog networkInterfaceCatalog,
            IUnicastIPAddressNotificationSource unicastIPAddressNotificationSource
        )
        {
            Check.NotNull(networkInterfaceCatalog, nameof(networkInterfaceCatalog));
            Check.NotNull(unicastIPAddressNotificationSource, nameof(unicastIPAddressNotificationSource));

            _networkInterfaceCatalog = networkInterfaceCatalog;
            _unicastIPAddressNotificationSource = unicastIPAddressNotificationSource;
        }

        #endregion

        #region IFirewallModule Members

        public override FirewallModulePriority Priority => FirewallModulePriority.Low;

        #endregion

        #region IHydraConsumeFirewallRules Members

        public void PermitSocket(SocketInfo info)
        {
            // A socket reported before initialization is dropped here and gets no rule unless it
            // is permitted again later.
            if (_isInitialized is false)
                return;

            var (localAddress, remoteAddress, protocolType) = info;

            Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1}:{2} --> {3}", nameof(PermitSocket), protocolType, localAddress, remoteAddress);

            // TryAdd returns false when an equal SocketInfo is already present; the duplicate is
            // only logged, and the rules are still rebuilt.
            if (_permittedSockets.TryAdd(info, false) is false)
                Logger.Error(CultureInfo.InvariantCulture, "{0}: Failed to add permitted socket.",
                    nameof(PermitSocket));

            // Transport rules are rebuilt before UpdateRules so the published set already includes
            // this socket.
            UpdateTransportPermits();
            UpdateRules();
        }

        public void ForbidSocket(SocketInfo info)
        {
            if (_isInitialized is false)
                return;

            var (localAddress, remoteAddress, protocolType) = info;

            Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1}:{2} --> {3}", nameof(ForbidSocket), protocolType, localAddress, remoteAddress);

            // Removing a socket that was never permitted, or was already removed, fails here and
            // is only logged; the rebuild below still runs.
            if (_permittedSockets.TryRemove(info, out _) is false)
                Logger.Error(CultureInfo.InvariantCulture, "{0}: Failed to remove permitted socket.",
                    nameof(ForbidSocket));

            UpdateTransportPermits();
            UpdateRules();
        }

        public IDisposable PermitNetworkAdapter(NetworkInterfaceIndex networkAdapterIndex)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1} = {2})", nameof(PermitNetworkAdapter), nameof(networkAdapterIndex), networkAdapterIndex);

            // Before initialization an empty disposable is returned, so disposing it later changes
            // nothing.
            if (_isInitialized is false)
                return Disposable.Empty;

            lock (_virtualAdapterPermitRulesLocker)
            {
                // HashSet.Add returns false for an index already permitted, so a second permit
                // skips the rebuild; either returned disposable still removes the index.
                if (_permittedInterfaces.Add(networkAdapterIndex))
                    UpdateAdapterPermitRules();
            }

            UpdateRules();

            // Disposal removes the index and rebuilds under the same lock, then republishes; it
            // does not check the initialized flag.
            return Disposable.Create(
                () =>
                {
                    lock (_virtualAdapterPermitRulesLocker)
                    {
                        if (_permittedInterfaces.Remove(networkAdapterIndex))
                            UpdateAdapterPermitRules();
                    }

                    UpdateRules();
                });
        }

        public IDisposable PermitProcess(string path)
        {
            // Unlike the other permits, a disposable is returned whether or not the module is
            // initialized, and its removal runs either way.
            if (_isInitialized)
            {
                lock (_processPermitRulesLocker)
                {
                    // Each call adds a new rule, so permitting the same path twice leaves two
                    // rules.
                    _processPermitRules.Add(Context
                        .CreateFilteringRule($"Permit process {path}")
                        .WithProcessName(path)
                        .WithFilteringFlags(FilteringFlags.None)
                        .Build());
                }

                UpdateRules();
            }

            return Disposable.Create(
                () =>
                {
                    lock (_processPermitRulesLocker)
                    {
                        // Removal matches by path ignoring case, so one disposal removes every
                        // rule for that path, including rules added by other calls.
                        _processPermitRules.RemoveAll(x => string.Equals(x.ProcessName, path, StringComparison.OrdinalIgnoreCase));
                    }

                    UpdateRules();
                });
        }

        #endregion

        #region FirewallModuleBase Members

        protected override void OnInitialize()
        {
            // The flag is set before subscribing, so the module counts as initialized even if
            // enabling notifications fails below.
            _isInitialized = true;
            try
            {
                // The handler is attached before Enable so it is in place for the first
                // notification.
                _unicastIPAddressNotificationSource.UnicastIPAddressChanged += HandleUnicastIPAddressChanged;
                _unicastIPAddressNotificationSource.Enable();
            }
            catch (System.Net.NetworkInformation.NetworkInformationException ex)
            {
                // The failure is logged and reported rather than rethrown, so OnInitialize returns
                // normally.
                Logger.Error(ex, CultureInfo.InvariantCulture, "{0}: Failed to subscribe to unicast IP address change notifications.", nameof(OnInitialize));
                ExceptionPolicy.ReportException(ex);
            }
        }

        protected override void OnCleanup()
        {
            // Clearing the flag first makes later socket and adapter permits return early; the
            // rule lists keep their current contents.
            _isInitialized = false;
            _unicastIPAddressNotificationSource.Disable();
            _unicastIPAddressNotificationSource.UnicastIPAddressChanged -= HandleUnicastIPAddressChanged;
        }

        #endregion

        #region Event Handlers

        private void HandleUnicastIPAddressChanged(object sender, UnicastIPAddressRowEventArgs e)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1} = {2})", nameof(HandleUnicastIPAddressChanged), nameof(e.UnicastIPAddressRow.InterfaceIndex), e.UnicastIPAddressRow.InterfaceIndex);

            lock (_virtualAdapterPermitRulesLocker)
            {
                // Only changes on permitted interfaces matter. The adapter rules are rebuilt from
                // the catalog, so an added or changed address gets its own rule.
                if (_permittedInterfaces.Contains(e.UnicastIPAddressRow.InterfaceIndex))
                {
                    UpdateAdapterPermitRules();
                    UpdateRules();
                }
            }
        }

        #endregion

        #region Utility Members

        /// <summary>
        /// Takes a copy of each list under its own lock, then publishes the three together in a
        /// fixed order: sockets, adapters, process. All of it runs under the adapter lock, which the
        /// address-change handler takes first too, so rebuilds publish one at a time and the last
        /// one published holds every change made before it.
        /// </summary>
        private void UpdateRules()
        {
            // Monitor locks are reentrant. Callers that already hold the adapter lock, and the
            // inner lock on the same object below, therefore do not block.
            lock (_virtualAdapterPermitRulesLocker)
            {
                IReadOnlyCollection<FilteringRule> transportPermitRules;
                lock (_transportPermitRulesLocker)
                {
                    // ToReadOnlyCollection is given the current count, and the copy means the
                    // concatenation below reads no live list after its lock is released.
                    transportPermitRules = _transportPermitRules.ToReadOnlyCollection(_transportPermitRules.Count);
                }

                IReadOnlyCollection<FilteringRule> virtualAdapterPermitRules;
                lock (_virtualAdapterPermitRulesLocker)
                {
                    virtualAdapterPermitRules = _virtualAdapterPermitRules.ToReadOnlyCollection(_virtualAdapterPermitRules.Count);
                }

                IReadOnlyCollection<FilteringRule> processPermitRules;
                lock (_processPermitRulesLocker)
                {
                    processPermitRules = _processPermitRules.ToReadOnlyCollection(_processPermitRules.Count);
                }

                FilteringRules = transportPermitRules
                    .Concat(virtualAdapterPermitRules)
                    .Concat(processPermitRules)
                    .ToArray();

                Context.UpdateRules();
            }
        }

        private void UpdateTransportPermits()
        {
            lock (_transportPermitRulesLocker)
            {
                // The list is rebuilt from the current keys rather than patched. For example, with
                // three permitted sockets it holds three rules afterwards, each pinned to one
                // protocol, local address and port, and remote address and port.
                _transportPermitRules.Clear();
                
                _transportPermitRules.AddRange(
                    _permittedSockets.Keys.Select(
                        info => Context
                            .CreateFilteringRule($"Permit VPN socket {info}")
                            .WithProtocol(info.ProtocolType)
                            .WithAddressFamily(info.LocalAddress.AddressFamily)
                            .WithLocalIPAddress(info.LocalAddress.Address)
                            .WithLocalPort(info.LocalAddress.Port)
                            .WithRemoteIPAddress(info.RemoteAddress.Address)
                            .WithRemotePort(info.RemoteAddress.Port)
                            .WithFilteringFlags(FilteringFlags.None)
                            .Build())
                        .ToList());
            }
        }

        private void UpdateAdapterPermitRules()
        {
            lock (_virtualAdapterPermitRulesLocker)
            {
                // Rebuilt from scratch: for each permitted index the catalog can resolve, one rule
                // per address of that interface.
                _virtualAdapterPermitRules.Clear();

                foreach (var index in _permittedInterfaces)
                {
                    // An index the catalog cannot resolve adds no rules, but it stays in
                    // _permittedInterfaces and is tried again on the next rebuild.
                    if (_networkInterfaceCatalog.TryGetNetworkInterface(index, out var networkInterface))
                    {
                        // Unspecified (any) addresses are dropped. For example, an adapter with
                        // one IPv4 and one IPv6 address yields two rules, each matching only that
                        // local address, with no protocol or port.
                        var filteringRules = networkInterface.GetIpAddresses()
                            .Select(x => x.Address)
                            .Where(x => !x.IsAny())
                            .Select(
                                address => Context
                                    .CreateFilteringRule($"Permit VPN adapter {address}")
                                    .WithAddressFamily(address.AddressFamily)
                                    .WithLocalIPAddress(address)
                                    .WithFilteringFlags(FilteringFlags.None)
                                    .Build())
                            .ToList();

                        _virtualAdapterPermitRules.AddRange(filteringRules);
                    }
                }
            }
        }

        #endregion
    }
}
