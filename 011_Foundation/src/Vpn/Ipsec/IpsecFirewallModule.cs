/*
 * Keeps a set of firewall permit rules in step with the VPN state. While dialing it permits
 * outbound DNS and the IKEv2 UDP ports. Once connected it permits IKEv2 plus one rule per unicast
 * address on the tunnel adapter, and on disconnect it drops them all. VPN state events and address
 * notifications for the tunnel adapter trigger rebuilds. Every rebuild ends in UpdateRules, which
 * publishes the combined list as FilteringRules and asks Context to apply it, while two flags
 * decide which rules each rebuild produces.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Networking;
using Foundation.Firewall.Modules;
using Foundation.Firewall.Rules;
using Foundation.Networking;
using Foundation.Networking.UnicastIPAddress;
using Foundation.Networking.Vpn;
using Foundation.Vpn;
using NLog;

namespace Foundation.Vpn.Ipsec
{
    /// <summary>
    /// See https://technet.microsoft.com/en-us/library/dd469790.aspx
    /// </summary>
    internal sealed class IpsecFirewallModule : FirewallModuleBase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IVpnStateInfo _vpnStateInfo;
        /// <summary>
        /// Gives the tunnel adapter's interface index, used both to filter address notifications
        /// and to find the adapter whose addresses get permits.
        /// </summary>
        private readonly INetworkAdapterInfoService _networkAdapterInfo;
        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;
        private readonly IUnicastIPAddressNotificationSource _unicastIPAddressNotificationSource;

        /// <summary>
        /// Set only by the three state handlers; _isConnecting makes CreateAllowPortRules add the
        /// DNS rule, and _isConnected lets address changes rebuild the adapter permits.
        /// </summary>
        private bool _isConnecting;
        private bool _isConnected;

        /// <summary>
        /// Each lock guards one rule array, and the arrays are replaced whole rather than edited,
        /// so a reader that copies the reference gets a complete set.
        /// </summary>
        private readonly object _virtualAdapterPermitRulesLocker = new object();
        private readonly object _allowPortRulesLocker = new object();

        /// <summary>
        /// Both start empty, so UpdateRules can concatenate them before any state event has built
        /// rules.
        /// </summary>
        private IReadOnlyCollection<FilteringRule> _allowPortRules = new FilteringRule[0];
        private IReadOnlyCollection<FilteringRule> _virtualAdapterPermitRules = new FilteringRule[0];

        public IpsecFirewallModule(
            [NotNull] IVpnStateInfo vpnStateInfo,
            [NotNull] INetworkAdapterInfoService networkAdapterInfo,
            [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog,
            [NotNull] IUnicastIPAddressNotificationSource unicastIPAddressNotificationSource
        )
        {
            Check.NotNull(vpnStateInfo, nameof(vpnStateInfo));
            Check.NotNull(networkAdapterInfo, nameof(networkAdapterInfo));
            Check.NotNull(networkInterfaceCatalog, nameof(networkInterfaceCatalog));
            Check.NotNull(unicastIPAddressNotificationSource, nameof(unicastIPAddressNotificationSource));

            _vpnStateInfo = vpnStateInfo;
            _networkAdapterInfo = networkAdapterInfo;
            _networkInterfaceCatalog = networkInterfaceCatalog;
            _unicastIPAddressNotificationSource = unicastIPAddressNotificationSource;
        }

        public override FirewallModulePriority Priority => FirewallModulePriority.VpnDefault;

        protected override void OnInitialize()
        {
            Logger.Trace(nameof(OnInitialize));

            // The state subscription sits outside the try, so the module still follows VPN state
            // if address notifications cannot be enabled; that failure is logged and reported and
            // initialization carries on.
            _vpnStateInfo.StateChanged += VpnStateInfoOnStateChanged;
            try
            {
                _unicastIPAddressNotificationSource.UnicastIPAddressChanged += HandleUnicastIPAddressChanged;
                _unicastIPAddressNotificationSource.Enable();
            }
            catch (NetworkInformationException e)
            {
                Logger.Error(
                    e, CultureInfo.InvariantCulture,
                    "{0}: Failed to subscribe to unicast IP address change notifications.",
                    nameof(OnInitialize)
                );
                ExceptionPolicy.ReportException(e);
            }
        }

        protected override void OnCleanup()
        {
            Logger.Trace(nameof(OnCleanup));

            _vpnStateInfo.StateChanged -= VpnStateInfoOnStateChanged;

            _unicastIPAddressNotificationSource.Disable();
            _unicastIPAddressNotificationSource.UnicastIPAddressChanged -= HandleUnicastIPAddressChanged;
        }

        private void VpnStateInfoOnStateChanged(object sender, ValueEventArgs<VpnState> e)
        {
            // Only these three states change rules; any other state value leaves the current rules
            // in place.
            switch (e.Value)
            {
                case VpnState.Connecting:
                    HandleConnecting();
                    break;
                case VpnState.Connected:
                    HandleConnected();
                    break;
                case VpnState.Disconnected:
                    HandleDeceased();
                    break;
            }
        }

        private void HandleUnicastIPAddressChanged(object sender, UnicastIPAddressRowEventArgs e)
        {
            Logger.Trace(
                CultureInfo.InvariantCulture,
                $"{nameof(HandleUnicastIPAddressChanged)}(InterfaceIndex = {e.UnicastIPAddressRow.InterfaceIndex})"
            );

            // Address changes matter only while connected and only on the tunnel adapter; changes
            // on other interfaces or during dialing are ignored. The check, rebuild and publish
            // hold the permits' lock, so a disconnect that clears them meanwhile waits and clears
            // after them, instead of being undone by them.
            lock (_virtualAdapterPermitRulesLocker)
            {
                if (_isConnected && e.UnicastIPAddressRow.InterfaceIndex == _networkAdapterInfo.TunnelAdapterInterfaceIndex)
                {
                    // Taking the permits' lock again inside UpdateVirtualAdapterPermits and
                    // UpdateRules is allowed, as C# locks are re-entrant on the same thread.
                    UpdateVirtualAdapterPermits();
                    UpdateRules();
                }
            }
        }

        private void HandleConnecting()
        {
            Logger.Trace(nameof(HandleConnecting));

            // The flag must be set before UpdateAllowPortsRules, because CreateAllowPortRules
            // reads it to add the DNS rule; the adapter permits are left as they are.
            _isConnecting = true;
            _isConnected = false;

            UpdateAllowPortsRules();
            UpdateRules();
        }

        private void HandleConnected()
        {
            Logger.Trace(nameof(HandleConnected));

            // Clearing _isConnecting first drops the DNS rule, so the connected set is the IKEv2
            // rule plus the adapter permits, published by one UpdateRules call.
            _isConnecting = false;
            _isConnected = true;

            UpdateAllowPortsRules();
            UpdateVirtualAdapterPermits();
            UpdateRules();
        }

        private void HandleDeceased()
        {
            Logger.Trace(nameof(HandleDeceased));

            // Both arrays are emptied, so UpdateRules publishes an empty FilteringRules list and
            // every permit this module added is withdrawn.
            _isConnecting = false;
            _isConnected = false;

            ClearAllowPortsRules();
            ClearVirtualAdapterPermits();
            UpdateRules();
        }

        private void UpdateAllowPortsRules()
        {
            lock (_allowPortRulesLocker)
            {
                _allowPortRules = CreateAllowPortRules();
            }
        }

        private void ClearAllowPortsRules()
        {
            lock (_allowPortRulesLocker)
            {
                _allowPortRules = new FilteringRule[0];
            }
        }

        private void UpdateVirtualAdapterPermits()
        {
            lock (_virtualAdapterPermitRulesLocker)
            {
                var virtualAdapterIndex = _networkAdapterInfo.TunnelAdapterInterfaceIndex;

                var virtualAdapter = _networkInterfaceCatalog.GetAllNetworkInterfaces()
                    .FirstOrDefault(x => x.Match(virtualAdapterIndex));

                // If no interface matches the index, the address list stays empty and all permits
                // are removed rather than kept from the last build.
                var addresses = Enumerable.Empty<IPAddress>();
                if (virtualAdapter != null)
                {
                    // Wildcard (any) addresses are skipped; e.g. an adapter holding one IPv4 and
                    // one IPv6 address yields two permits, one per family.
                    addresses = virtualAdapter.GetIPProperties().UnicastAddresses
                        .Select(x => x.Address)
                        .Where(x => !x.IsAny());
                }

                // The query is lazy, so the adapter's addresses are read here, still under the
                // lock, and ToArray fixes them; each rule sets only family and local address, with
                // no protocol or port.
                _virtualAdapterPermitRules = addresses
                    .Select(address => Context.CreateFilteringRule($"Permit VPN adapter {address}")
                        .WithAddressFamily(address.AddressFamily)
                        .WithLocalIPAddress(address)
                        .WithFilteringFlags(FilteringFlags.None)
                        .Build())
                    .ToArray();
            }
        }

        private void ClearVirtualAdapterPermits()
        {
            lock (_virtualAdapterPermitRulesLocker)
            {
                _virtualAdapterPermitRules = new FilteringRule[0];
            }
        }

        private void UpdateRules()
        {
            IReadOnlyCollection<FilteringRule> virtualAdapterPermitRules;

            lock (_virtualAdapterPermitRulesLocker)
            {
                // Only the reference is copied under the lock; the concatenation then works on
                // that snapshot outside it.
                virtualAdapterPermitRules = _virtualAdapterPermitRules;
            }

            // Port rules come first, then adapter permits; e.g. connected with two tunnel
            // addresses gives three rules: IKEv2, then the two permits.
            FilteringRules = _allowPortRules.Concat(virtualAdapterPermitRules).ToArray();

            Context.UpdateRules();
            Logger.Trace(
                CultureInfo.InvariantCulture,
                $"{nameof(UpdateRules)}: Updated filtering rules."
            );
        }

        private IReadOnlyCollection<FilteringRule> CreateAllowPortRules()
        {
            // The IKEv2 rule is IPv4 only and matches UDP to remote ports 500 and 4500; it is in
            // every set this method returns.
            var ikev2 = Context.CreateFilteringRule("Permit IKEv2 ports")
                .WithProtocol(ProtocolType.Udp)
                .WithAddressFamily(AddressFamily.InterNetwork)
                .WithRemotePorts(500, 4500)
                .WithFilteringFlags(FilteringFlags.None)
                .Build();

            // While dialing the result is the DNS rule then IKEv2; in any other state, IKEv2
            // alone.
            if (_isConnecting)
            {
                // Dialing servers by domain name needs DNS server
                var dns = Context.CreateFilteringRule("Permit DNS for IPSec")
                    .WithProtocol(ProtocolType.Udp)
                    .WithRemotePort(53)
                    .WithFilteringFlags(FilteringFlags.None)
                    .Build();
                return new[] { dns, ikev2 };
            }

            return new[] { ikev2 };
        }
    }
}
