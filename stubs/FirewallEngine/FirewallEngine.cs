// Stand-in for the firewall engine behind Foundation.Firewall.IFirewallEngine: the Windows Filtering
// Platform filters (FwpmFilterAdd0/FwpmFilterDeleteById0 in fwpuclnt.dll) and the NetFilter SDK
// driver's rules and UDP callbacks (nf_addRule/nf_deleteRules, udpReceive in nfapi.dll), which 013
// registers through WindowsFilteringPlatformModule and NetFilterSdkModule. It holds the rules it is
// given, in order. Deliver hands it an inbound UDP datagram,
// as the driver sees one: the datagram is handed on (UdpDataReceived) when an inbound filtering
// rule selects it, by the rule's conditions (unset ones match anything; a rule for a process does
// not match a datagram of none). FirewallEngineModule registers it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Foundation.Common;
using Foundation.Composition;
using Foundation.Firewall.Events;
using Foundation.Firewall.Rules;

namespace Foundation.Firewall
{
    public sealed class FirewallEngine : IFirewallEngine
    {
        private readonly object _sync = new object();
        private IReadOnlyList<FilteringRule> _filteringRules = new FilteringRule[0];
        private IReadOnlyList<BindingRule> _bindingRules = new BindingRule[0];

        public event EventHandler<ValueEventArgs<IUdpDataEventParameters>> UdpDataReceived;

        /// <summary>Raised after each Apply, with the filtering rules' names.</summary>
        public event EventHandler<ValueEventArgs<IReadOnlyList<string>>> Applied;

        public IReadOnlyList<FilteringRule> FilteringRules
        {
            get
            {
                lock (_sync)
                {
                    return _filteringRules;
                }
            }
        }

        public IReadOnlyList<BindingRule> BindingRules
        {
            get
            {
                lock (_sync)
                {
                    return _bindingRules;
                }
            }
        }

        public void Apply(IReadOnlyList<FilteringRule> filteringRules, IReadOnlyList<BindingRule> bindingRules)
        {
            if (filteringRules == null || bindingRules == null || filteringRules.Contains(null) || bindingRules.Contains(null))
            {
                throw new ArgumentException("The rules must be given, with no null among them.");
            }

            lock (_sync)
            {
                _filteringRules = filteringRules.ToArray();
                _bindingRules = bindingRules.ToArray();
            }

            Applied?.Invoke(this, new ValueEventArgs<IReadOnlyList<string>>(filteringRules.Select(x => x.Name).ToArray()));
        }

        /// <summary>An inbound UDP datagram from remote to local; true if a rule selected it and it was handed on.</summary>
        internal bool Deliver(IPEndPoint remote, IPEndPoint local, byte[] data)
        {
            if (!FilteringRules.Any(x => Selects(x, remote, local)))
            {
                return false;
            }

            UdpDataReceived?.Invoke(this, new ValueEventArgs<IUdpDataEventParameters>(new UdpDataEventParameters(remote, local, data)));
            return true;
        }

        private static bool Selects(FilteringRule rule, IPEndPoint remote, IPEndPoint local) =>
            rule.Direction == FilteringRuleDirection.Inbound &&
            rule.ProcessName == null &&
            (rule.Protocol == ProtocolType.Unspecified || rule.Protocol == ProtocolType.Udp) &&
            (rule.AddressFamily == AddressFamily.Unspecified || rule.AddressFamily == remote.AddressFamily) &&
            Matches(rule.LocalIPAddress, local.Address) && (rule.LocalPort == 0 || rule.LocalPort == local.Port) &&
            Matches(rule.RemoteIPAddress, remote.Address) && (rule.RemotePorts.Count == 0 || rule.RemotePorts.Contains(remote.Port));

        private static bool Matches(IPAddress condition, IPAddress address) =>
            condition == null || condition.Equals(IPAddress.Any) || condition.Equals(IPAddress.IPv6Any) || condition.Equals(address);
    }

    /// <summary>Registers the engine stand-in as IFirewallEngine, in place of 013's WFP and NetFilter modules.</summary>
    public sealed class FirewallEngineModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar) => registrar.RegisterSingleton<IFirewallEngine, FirewallEngine>();
    }
}

namespace Foundation.Firewall.FilteringPlatform
{
    using Foundation.Common;
    using Foundation.Composition;

    /// <summary>The Windows Filtering Platform as the service composes it: the engine stand-in.</summary>
    public sealed class WindowsFilteringPlatformModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar) => new FirewallEngineModule().Register(registrar);
    }

    public static class WindowsFilteringPlatformFeature
    {
        public static readonly FeatureKey WfpFirewall = (FeatureKey) "WfpFirewall";
    }
}

namespace Foundation.Firewall.NetFilter
{
    using Foundation.Composition;

    /// <summary>The NetFilter SDK driver's settings.</summary>
    public interface INetFilterSdkParameters
    {
        string DriverName { get; }

        uint HandlerThreads { get; }
    }

    /// <summary>
    /// The NetFilter SDK driver as the service composes it. The driver is not installed here, so its
    /// feature NetFilterSdkAvailable is never enabled and the module registers no engine.
    /// </summary>
    public sealed class NetFilterSdkModule : ICompositionModule
    {
        public void Register(ICompositionRegistrar registrar)
        {
        }
    }
}

namespace Foundation.Firewall.NetFilter.Features
{
    using Foundation.Common;

    public static class NetFilterFeature
    {
        public static readonly FeatureKey NetFilterFirewall = (FeatureKey) "NetFilterFirewall";
        public static readonly FeatureKey NetFilterSdkAvailable = (FeatureKey) "NetFilterSdkAvailable";
    }
}
