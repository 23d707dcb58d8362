using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;

using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Firewall.BypassDomains;

using Calnoren.Common.Rpc;

namespace Calnoren.Common.Support
{
    internal sealed partial class BypassDomainsSettingsAdapter : IBypassDomainsSettings, IDisposable
    {
        readonly IDisposable _generalSettingsObservationHandle;
        readonly HashSet<string> _domainsToBypass;
        readonly object _syncRoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BypassDomainsSettingsAdapter(IValueProviderCatalog settings)
        {
            settings.RequireNotNullArgument(nameof(settings));

            var generalSettings = settings.Get<GeneralSettingsData>(RK_GeneralSettings);

            _domainsToBypass = new HashSet<string>(
                GetDomainsToBypass(generalSettings.Value),
                StringComparer.OrdinalIgnoreCase
            );
            // The lock object is created before observation starts, since a change callback takes
            // this lock.
            _syncRoot = new object();

            // A failed TryObserveValueChanged leaves the handle null, and Dispose would then throw
            // when it calls Dispose on it.
            generalSettings.TryObserveValueChanged(
                GeneralSettings_ValueChanged,
                out _generalSettingsObservationHandle
            );
        }

        public event EventHandler DomainsToBypassChanged;

        public IEnumerable<string> DomainsToBypass
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock ( _syncRoot )
                {
                    // A snapshot is returned so callers can enumerate it while a settings change
                    // clears and refills the set.
                    return _domainsToBypass.ToImmutableArray();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IEnumerable<string> GetDomainsToBypass(GeneralSettingsData values)
        {
            // Domains bypass the tunnel only when bypassing is switched on and the protocol is
            // Hydra; any other protocol gives an empty list, which clears an existing set on the
            // next change.
            if ( values.BypassDomains && (values.VpnProtocol == ProtocolType.Hydra) )
            {
                return values.BypassDomainsList
                    .Where(domain => domain.IsActive)
                    .Select(domain => domain.Domain);
            }
            else
            {
                return Enumerable.Empty<string>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            _generalSettingsObservationHandle.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void GeneralSettings_ValueChanged(object sender, ValueEventArgs<GeneralSettingsData> e)
        {
            // The query is materialized before taking the lock so the settings enumeration does
            // not run while the lock is held.
            var arrayToBypass = GetDomainsToBypass(e.Value).ToArray();

            bool changed;
            lock ( _syncRoot )
            {
                // SetEquals uses the set's case-insensitive comparer, so a change only in letter
                // case (e.g. "Example.com" to "example.com") is not a change and raises no event.
                changed = !_domainsToBypass.SetEquals(arrayToBypass);
                if ( changed )
                {
                    _domainsToBypass.Clear();
                    _domainsToBypass.UnionWith(arrayToBypass);
                }
            }

            // The event is raised outside the lock so handlers that read DomainsToBypass take the
            // lock afresh instead of running while it is held.
            if ( changed )
            {
                DomainsToBypassChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
