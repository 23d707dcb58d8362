/*
 * Builds firewall rules for a configured list of process names. One filtering rule is published
 * per process. While traffic is diverted and the feature is enabled, binding rules also give those
 * processes a new local address taken from the primary adapter. Diversion changes are tracked in
 * _connected, and changes to the enabled flag or the process list rebuild the affected rule sets
 * before Context.UpdateRules pushes them. OnInitialize builds both sets once, and OnCleanup only
 * detaches the handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Firewall.Modules;
using Foundation.Firewall.Rules;
using Foundation.Networking;
using Foundation.Networking.Vpn;
using Foundation.Vpn.Firewall.PreventIPLeak;
using Foundation.Vpn.Networking;
using NLog;

namespace Foundation.Vpn.Firewall.BypassProcesses
{
    internal sealed class BypassProcessesFirewallModule : FirewallModuleBase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly INetworkStateAwareness _networkStateAwareness;
        private readonly INetworkInterfaceCatalog _networkInterfaceCatalog;

        /// <summary>
        /// Holds the last IsTrafficDivertedChanged value; it starts false and nothing else sets it,
        /// so binding rules stay empty until a diversion event reports true.
        /// </summary>
        private bool _connected;

        public BypassProcessesFirewallModule([NotNull] IBypassProcessesFirewallModulePropertiesInternal moduleProperties,
                                             [NotNull] INetworkAdapterInfoService networkAdapterInfo,
                                             [NotNull] INetworkStateAwareness networkStateAwareness,
                                             [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog)
        {
            _networkInterfaceCatalog = Check.NotNull(networkInterfaceCatalog, "networkInterfaceCatalog");
            _networkStateAwareness = Check.NotNull(networkStateAwareness, "networkStateAwareness");
            ModuleProperties = Check.NotNull(moduleProperties, "moduleProperties");
            NetworkAdapterInfo = Check.NotNull(networkAdapterInfo, "networkAdapterInfo");
        }

        public override FirewallModulePriority Priority => FirewallModulePriority.High;

        private IBypassProcessesFirewallModulePropertiesInternal ModuleProperties { get; }
        private INetworkAdapterInfoService NetworkAdapterInfo { get; }

        /// <summary>
        /// Binding rules need both conditions; filtering rules ignore this property.
        /// </summary>
        private bool IsActive => _connected && ModuleProperties.Enabled;

        protected override void OnInitialize()
        {
            Logger.Trace("OnInitialize");
            _networkStateAwareness.IsTrafficDivertedChanged += OnIsTrafficDivertedChanged;

            ModuleProperties.BypassProcessesChanged += HandleBypassProcessesChanged;
            ModuleProperties.EnabledChanged += HandleEnabledChanged;

            // Binding rules depend on _connected, which only the diversion handler sets, so at
            // start-up they come out according to that field's current value.
            UpdateBindingRules();
            UpdateFilteringRules();
            UpdateRules();
        }

        protected override void OnCleanup()
        {
            Logger.Trace("OnCleanup");

            _networkStateAwareness.IsTrafficDivertedChanged -= OnIsTrafficDivertedChanged;

            ModuleProperties.BypassProcessesChanged -= HandleBypassProcessesChanged;
            ModuleProperties.EnabledChanged -= HandleEnabledChanged;
        }

        private void OnIsTrafficDivertedChanged(object sender, ValueEventArgs<bool> e)
        {
            Logger.Trace("OnIsTrafficDivertedChanged");
            // The value is stored even while disabled, so HandleEnabledChanged later builds
            // binding rules from the last reported diversion state; only the rebuild is skipped
            // here.
            _connected = e.Value;
            if (ModuleProperties.Enabled)
            {
                UpdateBindingRules();
                UpdateRules();
            }
        }

        private void HandleEnabledChanged(object sender, ValueEventArgs<bool> e)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1} = {2})", "HandleEnabledChanged", "Value", e.Value);
            // Only binding rules depend on Enabled, so filtering rules are left as they are.
            UpdateBindingRules();
            UpdateRules();
        }

        private void HandleBypassProcessesChanged(object sender, ValueEventArgs<IReadOnlyCollection<string>> e)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1} = {2})", "HandleBypassProcessesChanged", "Count", e.Value.Count);
            // Filtering rules are rebuilt first, then binding rules, and both are pushed together
            // in a single UpdateRules call.
            UpdateFilteringRules();
            UpdateBindingRules();
            UpdateRules();
        }

        private void UpdateFilteringRules()
        {
            // One flagless rule per listed name; e.g. a.exe and b.exe give rules named Process
            // bypass a.exe and Process bypass b.exe.
            FilteringRules = ModuleProperties.BypassProcesses.Select(processName => Context.CreateFilteringRule("Process bypass " + processName)
                                                                                           .WithProcessName(processName)
                                                                                           .WithFilteringFlags(FilteringFlags.None)
                                                                                           .Build())
                                             .ToArray();
        }

        private void UpdateBindingRules()
        {
            // While inactive, an empty array replaces any earlier binding rules.
            if (!IsActive)
            {
                BindingRules = new BindingRule[0];
                return;
            }

            var primaryAdapterInterfaceIndex = NetworkAdapterInfo.PrimaryAdapterInterfaceIndex;
            // If the primary adapter is not in the catalog, BindingRules keeps whatever value it
            // had before.
            if (_networkInterfaceCatalog.TryGetNetworkInterface(primaryAdapterInterfaceIndex, out var networkInterface))
            {
                var addresses = networkInterface.GetIpAddresses()
                                                .Where(x => !x.IsAny())
                                                .Select(x => x.Address)
                                                .ToArray();

                // Only the first non-unspecified address of each family is used; a family without
                // one gets no rules.
                var bypassV4Address = addresses.FirstOrDefault(x => x.IsIpV4());
                var bypassV6Address = addresses.FirstOrDefault(x => x.IsIpV6());

                // Yields all IPv4 rules before all IPv6 rules, each with RejectOnBindingFailure;
                // e.g. two processes on an adapter with both families give four rules, two per
                // family.
                IEnumerable<BindingRule> CreateBindingRulesForProcesses()
                {
                    if (bypassV4Address != null)
                    {
                        foreach (var processName in ModuleProperties.BypassProcesses)
                        {
                            yield return Context.CreateBindingRule()
                                                .WithProcessName(processName)
                                                .WithAddressFamily(AddressFamily.InterNetwork)
                                                .WithNewLocalIPAddress(bypassV4Address)
                                                .WithFilteringFlags(FilteringFlags.RejectOnBindingFailure)
                                                .Build();
                        }
                    }

                    if (bypassV6Address != null)
                    {
                        foreach (var processName in ModuleProperties.BypassProcesses)
                        {
                            yield return Context.CreateBindingRule()
                                                .WithProcessName(processName)
                                                .WithAddressFamily(AddressFamily.InterNetworkV6)
                                                .WithNewLocalIPAddress(bypassV6Address)
                                                .WithFilteringFlags(FilteringFlags.RejectOnBindingFailure)
                                                .Build();
                        }
                    }
                }

                // ToArray runs the iterator immediately, so the rules use the addresses and
                // process list as they are at this moment.
                BindingRules = CreateBindingRulesForProcesses().ToArray();
            }
        }

        private void UpdateRules()
        {
            Context.UpdateRules();
        }
    }
}
