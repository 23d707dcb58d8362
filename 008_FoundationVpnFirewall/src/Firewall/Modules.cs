using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Firewall.Events;
using Foundation.Firewall.Rules;

namespace Foundation.Firewall.Events
{
    /// <summary>A UDP datagram the engine hands on, as selected by an inbound filtering rule.</summary>
    public interface IUdpDataEventParameters
    {
        IPEndPoint RemoteEndPoint { get; }

        IPEndPoint LocalEndPoint { get; }

        ReadOnlyMemory<byte> Data { get; }
    }

    public interface IUdpEvents
    {
        event EventHandler<ValueEventArgs<IUdpDataEventParameters>> Receive;
    }

    public sealed class UdpDataEventParameters : IUdpDataEventParameters
    {
        public UdpDataEventParameters([NotNull] IPEndPoint remoteEndPoint, [NotNull] IPEndPoint localEndPoint, ReadOnlyMemory<byte> data)
        {
            RemoteEndPoint = Check.NotNull(remoteEndPoint, nameof(remoteEndPoint));
            LocalEndPoint = Check.NotNull(localEndPoint, nameof(localEndPoint));
            Data = data;
        }

        public IPEndPoint RemoteEndPoint { get; }

        public IPEndPoint LocalEndPoint { get; }

        public ReadOnlyMemory<byte> Data { get; }
    }
}

namespace Foundation.Firewall.Modules
{
    /// <summary>The order the modules are initialized in, and their rules applied: High first.</summary>
    public enum FirewallModulePriority
    {
        Low = 0,
        VpnDefault = 1,
        High = 2
    }

    /// <summary>A source of firewall rules, driven by the firewall service (FirewallModule).</summary>
    public interface IFirewallModule
    {
        FirewallModulePriority Priority { get; }

        IReadOnlyCollection<FilteringRule> FilteringRules { get; }

        IReadOnlyCollection<BindingRule> BindingRules { get; }

        void Initialize([NotNull] IFirewallModuleContext context);

        void Cleanup();
    }

    /// <summary>What the firewall service offers a module.</summary>
    public interface IFirewallModuleContext
    {
        /// <summary>The datagrams the engine hands on.</summary>
        IUdpEvents UdpEvents { get; }

        /// <summary>Applies the module's current FilteringRules and BindingRules, with every other module's.</summary>
        void UpdateRules();

        FilteringRuleBuilder CreateFilteringRule([NotNull] string name);

        BindingRuleBuilder CreateBindingRule();
    }

    /// <summary>
    /// A module sets whole new FilteringRules and BindingRules, then calls Context.UpdateRules().
    /// Context is there from OnInitialize on.
    /// </summary>
    public abstract class FirewallModuleBase : IFirewallModule
    {
        private static readonly FilteringRule[] NoFilteringRules = new FilteringRule[0];
        private static readonly BindingRule[] NoBindingRules = new BindingRule[0];

        private IReadOnlyCollection<FilteringRule> _filteringRules = NoFilteringRules;
        private IReadOnlyCollection<BindingRule> _bindingRules = NoBindingRules;
        private IFirewallModuleContext _context;

        public abstract FirewallModulePriority Priority { get; }

        public IReadOnlyCollection<FilteringRule> FilteringRules
        {
            get => Volatile.Read(ref _filteringRules);
            protected set => Volatile.Write(ref _filteringRules, value ?? NoFilteringRules);
        }

        public IReadOnlyCollection<BindingRule> BindingRules
        {
            get => Volatile.Read(ref _bindingRules);
            protected set => Volatile.Write(ref _bindingRules, value ?? NoBindingRules);
        }

        protected IFirewallModuleContext Context =>
            Volatile.Read(ref _context) ?? throw new InvalidOperationException($"{GetType().Name} is not initialized.");

        void IFirewallModule.Initialize(IFirewallModuleContext context)
        {
            Volatile.Write(ref _context, Check.NotNull(context, nameof(context)));
            OnInitialize();
        }

        void IFirewallModule.Cleanup()
        {
            OnCleanup();
            FilteringRules = NoFilteringRules;
            BindingRules = NoBindingRules;
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnCleanup()
        {
        }
    }
}
