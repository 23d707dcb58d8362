/*
 * Carries the inputs of one hydra connection attempt: the options, properties and network adapters
 * given by the caller, plus the hydra configuration. The configuration is exposed both directly
 * and as service-discovery content.
 */
using System.Collections.Generic;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraConnectionAttemptInfo : IVpnConnectionAttemptInfo
    {
        private readonly HydraConfiguration _configuration;

        public HydraConnectionAttemptInfo([NotNull] HydraConfiguration configuration, [NotNull] VpnOptions options, [NotNull] VpnConnectionProperties properties, [NotNull] IReadOnlyCollection<NetworkAdapter> adaptersToUse)
        {
            Check.NotNull(configuration, nameof(configuration));
            Check.NotNull(options, nameof(options));
            Check.NotNull(properties, nameof(properties));
            Check.NotNull(adaptersToUse, nameof(adaptersToUse));

            _configuration = configuration;
            Options = options;
            Properties = properties;
            NetworkAdapters = adaptersToUse;
        }

        public VpnOptions Options { get; }

        /// <summary>
        /// The protocol name is fixed for every attempt, and UnifiedSd is likewise always true.
        /// </summary>
        public string Protocol => "hydra";

        public VpnConnectionProperties Properties { get; }

        /// <summary>
        /// Calls CreateServiceDiscoveryContent on every read rather than keeping its result.
        /// </summary>
        public DynamicBag Configuration => _configuration.CreateServiceDiscoveryContent();

        public bool UnifiedSd => true;

        public IReadOnlyCollection<NetworkAdapter> NetworkAdapters { get; }

        public HydraConfiguration HydraConfiguration => _configuration;
    }
}
