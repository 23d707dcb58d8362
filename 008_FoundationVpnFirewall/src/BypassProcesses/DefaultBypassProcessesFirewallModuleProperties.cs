/*
 * Stores the enabled flag and the process list for process bypass, and lets debug overrides from
 * the BypassProcesses quirk section take precedence on reads. The setters change only the stored
 * values and raise EnabledChanged or BypassProcessesChanged when those values actually change;
 * this class raises events from nowhere else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Debugging;

namespace Foundation.Vpn.Firewall.BypassProcesses
{
    internal sealed class DefaultBypassProcessesFirewallModuleProperties : IBypassProcessesFirewallModulePropertiesInternal
    {
        private const string BypassProcessesDebugOverridesSectionName = "BypassProcesses";
        private const string EnabledDebugOverrideKey = "Enabled";
        private const string BypassProcessesDebugOverrideKey = "Processes";

        private static readonly QuirkContainer DebugOverrides = Quirks.Instance[BypassProcessesDebugOverridesSectionName];

        private bool _enabled;
        private IReadOnlyCollection<string> _bypassProcesses;

        public DefaultBypassProcessesFirewallModuleProperties()
        {
            _bypassProcesses = new string[0];
        }

        public event ValueEventHandler<bool> EnabledChanged;
        public event ValueEventHandler<IReadOnlyCollection<string>> BypassProcessesChanged;

        public bool Enabled
        {
            // An Enabled override, when set, wins; otherwise the stored field is returned.
            get => (bool) (DebugOverrides.Get<Foundation.Common.Bool>(EnabledDebugOverrideKey).Value ?? (Foundation.Common.Bool) _enabled);
            set
            {
                // Compares with the stored field, not the overridden value, so an active override
                // does not affect whether the event is raised.
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                EnabledChanged.SafeEmit(this, value);
            }
        }

        public IReadOnlyCollection<string> BypassProcesses
        {
            get => DebugOverrides.Get<IReadOnlyCollection<string>>(BypassProcessesDebugOverrideKey).Value ?? _bypassProcesses;
            set
            {
                Check.NotNull(value, "value");

                // A null value throws first. SequenceEqual is order-sensitive, so replacing a, b
                // with b, a counts as a change and raises the event.
                if (ReferenceEquals(_bypassProcesses, value) || _bypassProcesses.SequenceEqual(value))
                {
                    return;
                }

                _bypassProcesses = value;
                BypassProcessesChanged.SafeEmit(this, value);
            }
        }
    }
}
