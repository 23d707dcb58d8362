using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Composition;
using Foundation.Firewall.Events;
using Foundation.Firewall.Modules;
using Foundation.Firewall.Rules;
using NLog;

namespace Foundation.Firewall
{
    /// <summary>
    /// The firewall engine (Windows Filtering Platform and the NetFilter SDK driver): takes the
    /// whole rule set at once, filtering rules in priority order, and hands on the UDP datagrams
    /// its inbound filtering rules select. The host registers it.
    /// </summary>
    public interface IFirewallEngine
    {
        void Apply([NotNull] IReadOnlyList<FilteringRule> filteringRules, [NotNull] IReadOnlyList<BindingRule> bindingRules);

        event EventHandler<ValueEventArgs<IUdpDataEventParameters>> UdpDataReceived;
    }

    /// <summary>
    /// Registers the firewall service: when the container is built it initializes every
    /// IFirewallModule appended to the collection, High priority first, and applies their rules to
    /// the host's IFirewallEngine whenever one of them calls UpdateRules; on dispose it cleans them
    /// up in reverse and leaves the engine with no rules.
    /// </summary>
    public sealed class FirewallModule : ICompositionModule
    {
        public void Register([NotNull] ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            registrar.RegisterSingleton<FirewallService>();
        }
    }

    internal sealed class FirewallService : IServiceControls
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IReadOnlyList<IFirewallModule> _modules;
        private readonly IFirewallEngine _engine;
        private readonly List<ModuleContext> _contexts = new List<ModuleContext>();
        private readonly object _sync = new object();
        private bool _stopped;

        public FirewallService([NotNull] IEnumerable<IFirewallModule> modules, [NotNull] IFirewallEngine engine)
        {
            // A stable sort: modules of one priority keep their registration order.
            _modules = Check.NotNull(modules, nameof(modules)).OrderByDescending(x => x.Priority).ToArray();
            _engine = Check.NotNull(engine, nameof(engine));
        }

        public IReadOnlyList<IFirewallModule> Modules => _modules;

        public void Initialize()
        {
            _engine.UdpDataReceived += HandleUdpDataReceived;
            foreach (var module in _modules)
            {
                var context = new ModuleContext(this);
                lock (_sync)
                {
                    _contexts.Add(context);
                }

                Logger.Trace("Initializing firewall module {0} ({1})", module.GetType().Name, module.Priority);
                module.Initialize(context);
            }

            UpdateRules();
        }

        public void Dispose()
        {
            _engine.UdpDataReceived -= HandleUdpDataReceived;
            foreach (var module in _modules.Reverse())
            {
                try
                {
                    module.Cleanup();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to clean up firewall module {0}", module.GetType().Name);
                    ExceptionPolicy.ReportException(e);
                }
            }

            lock (_sync)
            {
                _stopped = true;
                _engine.Apply(new FilteringRule[0], new BindingRule[0]);
            }
        }

        /// <summary>Applies every module's current rules, High priority first.</summary>
        private void UpdateRules()
        {
            lock (_sync)
            {
                if (_stopped)
                {
                    return;
                }

                var filteringRules = _modules.SelectMany(x => x.FilteringRules ?? Enumerable.Empty<FilteringRule>()).ToArray();
                var bindingRules = _modules.SelectMany(x => x.BindingRules ?? Enumerable.Empty<BindingRule>()).ToArray();
                _engine.Apply(filteringRules, bindingRules);
                Logger.Trace("Applied {0} filtering and {1} binding rules", filteringRules.Length, bindingRules.Length);
            }
        }

        private void HandleUdpDataReceived(object sender, ValueEventArgs<IUdpDataEventParameters> e)
        {
            ModuleContext[] contexts;
            lock (_sync)
            {
                contexts = _contexts.ToArray();
            }

            foreach (var context in contexts)
            {
                context.RaiseReceive(e);
            }
        }

        private sealed class ModuleContext : IFirewallModuleContext, IUdpEvents
        {
            private readonly FirewallService _service;

            public ModuleContext(FirewallService service)
            {
                _service = service;
            }

            public event EventHandler<ValueEventArgs<IUdpDataEventParameters>> Receive;

            public IUdpEvents UdpEvents => this;

            public void UpdateRules() => _service.UpdateRules();

            public FilteringRuleBuilder CreateFilteringRule(string name) => new FilteringRuleBuilder(name);

            public BindingRuleBuilder CreateBindingRule() => new BindingRuleBuilder();

            public void RaiseReceive(ValueEventArgs<IUdpDataEventParameters> e)
            {
                try
                {
                    Receive?.Invoke(this, e);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "A UDP data subscriber failed.");
                    ExceptionPolicy.ReportException(exception);
                }
            }
        }
    }
}
