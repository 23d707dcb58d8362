/*
 * Adapts application settings and storage to three Foundation interfaces.
 * BypassDomainsSettingsAdapter keeps a case-insensitive set of bypass domains taken from the
 * general settings. It rebuilds that set on each settings change and raises DomainsToBypassChanged
 * only when the contents differ. DataContainerCatalog opens one registry container and returns it
 * as both the user and the system container. GoogleAnalyticsParameters combines a machine GUID and
 * the product's device hash into one analytics identification; when the GUID cannot be read, it
 * falls back to a secure value in the system container, then to Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;

using Foundation.Analytics.GA.Parameters;
using Foundation.Analytics.Identification;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Data.Persistence.Registry;
using Foundation.Common.Security;
using Foundation.Sdk;
using Foundation.Vpn.Firewall.BypassDomains;

using Calnoren.Common.Rpc;

namespace Calnoren.Common.Support
{
    internal sealed partial class BypassDomainsSettingsAdapter : IBypassDomainsSettings, IDisposable
    {
        /// <summary>
        /// Subscription handle from the constructor; disposing it in Dispose stops further change
        /// callbacks.
        /// </summary>
        readonly IDisposable _generalSettingsObservationHandle;
        readonly HashSet<string> _domainsToBypass;
        readonly object _syncRoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BypassDomainsSettingsAdapter(IValueProviderCatalog settings)
        {
            settings.RequireNotNullArgument(nameof(settings));

            var generalSettings = settings.Get<GeneralSettingsData>(RK_GeneralSettings);

            // OrdinalIgnoreCase makes "Example.com" and "example.com" one entry, so duplicates
            // differing only in case collapse.
            _domainsToBypass = new HashSet<string>(
                GetDomainsToBypass(generalSettings.Value),
                StringComparer.OrdinalIgnoreCase
            );
            _syncRoot = new object();

            // Subscribing comes last so that a callback cannot run before the set and the lock
            // exist.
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
                    // Returns a copy taken under the lock, so callers can enumerate it while the
                    // change handler clears and refills the set.
                    return _domainsToBypass.ToImmutableArray();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IEnumerable<string> GetDomainsToBypass(GeneralSettingsData values)
        {
            // Domains are bypassed only when bypassing is switched on and the protocol is Hydra.
            // Turning either off yields an empty sequence, which empties the set on the next
            // change.
            if ( values.BypassDomains && (values.VpnProtocol == ProtocolType.Hydra) )
            {
                // Inactive entries are dropped. The result is lazy, so callers materialize it
                // before use.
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
            // The new list is materialized before taking the lock, so the settings query is not
            // evaluated while the lock is held.
            var arrayToBypass = GetDomainsToBypass(e.Value).ToArray();

            bool changed;
            lock ( _syncRoot )
            {
                // SetEquals ignores order and duplicates and uses the set's comparer. For example,
                // a current set {a.com} and a new list [A.COM, a.com] compare equal, so nothing
                // changes and no event fires.
                changed = !_domainsToBypass.SetEquals(arrayToBypass);
                if ( changed )
                {
                    _domainsToBypass.Clear();
                    _domainsToBypass.UnionWith(arrayToBypass);
                }
            }

            if ( changed )
            {
                // Raised after the lock is released, so handlers that read DomainsToBypass run
                // without it being held.
                DomainsToBypassChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    internal sealed partial class DataContainerCatalog : IDataContainerCatalog, IDisposable
    {
        private readonly IRegistryDataContainer _registry;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataContainerCatalog(IRegistryDataContainerFactory registryFactory)
        {
            registryFactory.RequireNotNullArgument(nameof(registryFactory));

            // The registry container is opened once, at ROOT_PATH, and this catalog owns it until
            // Dispose.
            _registry = registryFactory.Open(ROOT_PATH);
        }

        public IDataContainer UserDataContainer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // User and system data share the same registry container.
                return SystemDataContainer;
            }
        }

        public IDataContainer SystemDataContainer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _registry;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // One dispose releases the container behind both properties.
            _registry.Dispose();
        }
    }

    internal sealed partial class GoogleAnalyticsParameters : BaseGoogleAnalyticsParameters
    {
        static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IAnalyticsIdentification _identification;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GoogleAnalyticsParameters(
            IProductInstance productInstance,
            IAnalyticsIdentificationFactory analyticsIdentificationFactory,
            IDataContainer system
        )
        {
            productInstance.RequireNotNullArgument(nameof(productInstance));
            analyticsIdentificationFactory.RequireNotNullArgument(nameof(analyticsIdentificationFactory));
            system.RequireNotNullArgument(nameof(system));

            IValueProvider<Guid> machineGuid = GetMachineGuid(system);
            IValueProvider<String> deviceHash = productInstance.DeviceHash;

            // Both identifiers feed one identification, created once and returned by
            // Identification.
            _identification = analyticsIdentificationFactory.Mixed(machineGuid, deviceHash);
        }

        public override IAnalyticsIdentification Identification
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _identification;
            }
        }

        public override string TrackingId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return GA_TRACKING_ID;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IValueProvider<Guid> GetMachineGuid(IDataContainer system)
        {
            try
            {
                // The first choice is MachineGuid.Value; any exception is logged and the next
                // source is tried.
                return ValueProvider.Create(MachineGuid.Value);
            }
            catch ( Exception ex )
            {
                _logger.Error(ex, "Can't get MachineGuid");
            }

            try
            {
                // Defaults to Guid.Empty. If the stored value is still empty, a new random GUID is
                // assigned, so later calls find a non-empty value.
                var value = system.CreateSecureValuable(KEY_MACHINEGUID, Guid.Empty);

                if ( value.Value == Guid.Empty )
                    value.Value = Guid.NewGuid();

                return value;
            }
            catch ( Exception ex )
            {
                _logger.Error(ex, "Can't create Guid for KEY_MACHINEGUID");
            }

            // Reached only when both sources threw; identification then uses Guid.Empty.
            return ValueProvider.Create(Guid.Empty);
        }
    }
}
