/*
 * Watches received UDP data for DNS replies and passes each answered name with its addresses to
 * the routing service, which adds bypass routes for names under the configured domain list.
 * OnInitialize subscribes to list changes, UDP receive events and tunnel-diversion changes, then
 * pushes the current list into the routing service. OnCleanup detaches these handlers and removes
 * every route. The module's filtering rules match inbound UDP with remote port 53. They are
 * rebuilt and pushed through Context.UpdateRules whenever the list or the diversion state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Firewall.Events;
using Foundation.Firewall.Modules;
using Foundation.Firewall.Rules;
using Foundation.Networking;
using Foundation.Networking.DomainName;
using Foundation.Networking.Vpn;
using Foundation.Vpn.Firewall.PreventIPLeak;
using Foundation.Vpn.Networking;

namespace Foundation.Vpn.Firewall.BypassDomains
{
    internal sealed class BypassDomainsFirewallModule : FirewallModuleBase
    {
        private readonly INetworkAdapterInfoService _networkAdapterInfoService;
        private readonly INetworkStateAwareness _networkStateAwareness;
        private readonly IPreventIPLeakFirewallModuleProperties _preventIPLeakFirewallModuleProperties;
        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;
        private readonly IBypassDomainsSettings _settings;
        private readonly IDnsPacketParser _dnsPacketParser;
        private readonly IBypassDomainRoutingService _bypassDomainRoutingService;
        private readonly IDnsCacheService _dnsCacheService;

        public BypassDomainsFirewallModule([NotNull] INetworkAdapterInfoService networkAdapterInfoService,
                                           [NotNull] INetworkStateAwareness networkStateAwareness,
                                           [NotNull] IPreventIPLeakFirewallModuleProperties preventIPLeakFirewallModuleProperties,
                                           [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog,
                                           [NotNull] IBypassDomainsSettings settings,
                                           [NotNull] IDnsPacketParser dnsPacketParser,
                                           [NotNull] IBypassDomainRoutingService bypassDomainRoutingService,
                                           [NotNull] IDnsCacheService dnsCacheService)
        {
            Check.NotNull(networkAdapterInfoService, "networkAdapterInfoService");
            Check.NotNull(networkStateAwareness, "networkStateAwareness");
            Check.NotNull(preventIPLeakFirewallModuleProperties, "preventIPLeakFirewallModuleProperties");
            Check.NotNull(networkInterfaceCatalog, "networkInterfaceCatalog");
            Check.NotNull(settings, "settings");
            Check.NotNull(dnsPacketParser, "dnsPacketParser");
            Check.NotNull(bypassDomainRoutingService, "bypassDomainRoutingService");
            Check.NotNull(dnsCacheService, nameof(dnsCacheService));

            _networkAdapterInfoService = networkAdapterInfoService;
            _networkStateAwareness = networkStateAwareness;
            _preventIPLeakFirewallModuleProperties = preventIPLeakFirewallModuleProperties;
            _networkInterfaceCatalog = networkInterfaceCatalog;
            _settings = settings;
            _dnsPacketParser = dnsPacketParser;
            _bypassDomainRoutingService = bypassDomainRoutingService;
            _dnsCacheService = dnsCacheService;
        }

        public override FirewallModulePriority Priority => FirewallModulePriority.High;

        protected override void OnInitialize()
        {
            _settings.DomainsToBypassChanged += HandleDomainsToBypassChanged;
            Context.UdpEvents.Receive += UdpEventsOnReceive;
            _networkStateAwareness.IsTrafficDivertedChanged += HandleIsTrafficDivertedChanged;

            // Only the routing service gets the list here; FilteringRules are built by the two
            // change handlers, not at start-up.
            _bypassDomainRoutingService.InvalidateDomains(_settings.DomainsToBypass);
        }

        protected override void OnCleanup()
        {
            // Handlers are detached before the routes are removed, so events raised after this
            // point no longer reach the code that adds routes.
            _networkStateAwareness.IsTrafficDivertedChanged -= HandleIsTrafficDivertedChanged;
            Context.UdpEvents.Receive -= UdpEventsOnReceive;
            _settings.DomainsToBypassChanged -= HandleDomainsToBypassChanged;
            _bypassDomainRoutingService.CleanAllRoutes();
        }

        private void UdpEventsOnReceive(object sender, ValueEventArgs<IUdpDataEventParameters> e)
        {
            var udpEvent = e.Value;
            // Only UDP data whose remote port is 53 is treated as a DNS reply; everything else is
            // ignored.
            if (udpEvent.RemoteEndPoint.Port == 53)
            {
                try
                {
                    // A payload that does not parse throws InvalidDataException, which is
                    // swallowed so that one malformed packet simply adds no routes; other
                    // exceptions reach the event source.
                    var dnsResponse = _dnsPacketParser.ParseResponse(udpEvent.Data.Span);
                    HandleDnsResponse(dnsResponse);
                }
                catch (System.IO.InvalidDataException)
                {
                }
            }
        }

        private void HandleDnsResponse(DnsResponse dnsResponse)
        {
            // Answers are grouped per name ignoring case, so A.example.com and a.example.com form
            // one group and cause a single call with all their addresses; each group is itself the
            // address sequence passed along.
            var ipAddressesByDomain = dnsResponse.Answers.GroupBy(answer => answer.Domain, answer => answer.Address, StringComparer.OrdinalIgnoreCase);
            foreach (var ipAddressesForDomain in ipAddressesByDomain)
            {
                // The result is ignored, since names outside the list just add nothing.
                _bypassDomainRoutingService.TryAddBypassRoutes(ipAddressesForDomain.Key, ipAddressesForDomain);
            }
        }

        private void HandleIsTrafficDivertedChanged(object sender, ValueEventArgs<bool> e)
        {
            // When diversion ends, all bypass routes are removed; when it starts, none are added
            // until new DNS replies are received.
            if (!e.Value)
            {
                _bypassDomainRoutingService.CleanAllRoutes();
            }

            // Rules are rebuilt for both states, reading IsTrafficDiverted from the awareness
            // service rather than from the event value.
            FilteringRules = EnumerateRules().ToArray();
            Context.UpdateRules();
        }

        private IEnumerable<FilteringRule> EnumerateRules()
        {
            // No rule is produced unless traffic is diverted and at least one domain is listed, so
            // the resulting empty array replaces earlier rules.
            if (_networkStateAwareness.IsTrafficDiverted && _settings.DomainsToBypass.Any())
            {
                // With IP-leak prevention on, the DNS rule is narrowed to each tunnel adapter
                // address; if the tunnel interface is not found in the catalog, no rule at all is
                // produced.
                if (_preventIPLeakFirewallModuleProperties.Enabled)
                {
                    var tunNetworkInterfaceIndex = _networkAdapterInfoService.TunnelAdapterInterfaceIndex;

                    if (_networkInterfaceCatalog.TryGetNetworkInterface(tunNetworkInterfaceIndex, out var networkInterface))
                    {
                        // Unspecified addresses are dropped, leaving one rule per remaining tunnel
                        // address, named by its family; e.g. one IPv4 and one IPv6 address give
                        // two rules.
                        var tunAddresses = networkInterface.GetIpAddresses()
                                                           .Where(x => !x.IsAny())
                                                           .Select(x => x.Address);

                        foreach (var tunAddress in tunAddresses)
                        {
                            yield return Context.CreateFilteringRule($"Tunnel adapter Domain bypass Filter DNS {tunAddress.AddressFamily}")
                                                .WithFilteringFlags(FilteringFlags.RejectOnBindingFailure)
                                                .WithProtocol(ProtocolType.Udp)
                                                .WithRemotePort(53)
                                                .WithDirection(FilteringRuleDirection.Inbound)
                                                .WithAddressFamily(tunAddress.AddressFamily)
                                                .WithLocalIPAddress(tunAddress)
                                                .Build();
                        }
                    }
                }
                else
                {
                    // Without leak prevention, a single rule covers inbound UDP from remote port
                    // 53 with no local address or family restriction.
                    yield return Context.CreateFilteringRule("Domain bypass Filter DNS")
                                        .WithFilteringFlags(FilteringFlags.RejectOnBindingFailure)
                                        .WithProtocol(ProtocolType.Udp)
                                        .WithRemotePort(53)
                                        .WithDirection(FilteringRuleDirection.Inbound)
                                        .Build();
                }
            }
        }

        private void HandleDomainsToBypassChanged(object sender, EventArgs e)
        {
            // The cache is cleared only while traffic is diverted; routes are added only from
            // replies seen in UdpEventsOnReceive, and the routing service is updated afterwards so
            // routes of names the new list no longer covers are removed.
            if (_networkStateAwareness.IsTrafficDiverted)
            {
                _dnsCacheService.ClearCache();
            }

            _bypassDomainRoutingService.InvalidateDomains(_settings.DomainsToBypass);

            // Rules depend on whether the list is empty, so they are rebuilt after each list
            // change.
            FilteringRules = EnumerateRules().ToArray();
            Context.UpdateRules();
        }
    }
}
