/*
 * Supplies IPSec server domain names per VPN location from the service discovery section
 * "ipsec_servers". GetServerDomains fetches the section on every call but keeps the cached
 * ServerDomains, and so its rotation position, while the section's JSON is unchanged. A changed or
 * newly missing section builds a fresh one. Each ServerDomains shuffles the listed domains, keeps
 * at most three and hands them out round robin.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Extensions;
using Foundation.Common.Vpn;
using Foundation.ServiceDiscovery;
using Newtonsoft.Json.Linq;
using NLog;

namespace Foundation.Vpn.Ipsec
{
    internal sealed class IpsecServerCatalog
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Up to this many shuffled domains are kept; e.g. from eight listed domains, three random
        /// ones are used.
        /// </summary>
        private const int RotationCount = 3;

        private readonly IServiceDiscoverySource _serviceDiscoverySource;

        private readonly Dictionary<VpnLocation, ServerDomains> _serverDomainsByLocation;

        public IpsecServerCatalog([NotNull] IServiceDiscoverySource serviceDiscoverySource)
        {
            Check.NotNull(serviceDiscoverySource, nameof(serviceDiscoverySource));

            _serviceDiscoverySource = serviceDiscoverySource;
            _serverDomainsByLocation = new Dictionary<VpnLocation, ServerDomains>();
        }

        public async Task<IServerDomains> GetServerDomains(VpnLocation location, CancellationToken cancellationToken)
        {
            Check.NotNull(location, nameof(location));

            var section = await GetSection(location, cancellationToken).ConfigureAwait(false);

            // Compared by JSON content, not by reference; e.g. a cached list whose section now
            // fails to load (null) is replaced by an empty one, whose GetNextDomain throws.
            if (!_serverDomainsByLocation.TryGetValue(location, out var serverDomains) || !serverDomains.Equals(section))
            {
                serverDomains = new ServerDomains(section);
                _serverDomainsByLocation[location] = serverDomains;
            }

            return serverDomains;
        }

        private async Task<Section?> GetSection(VpnLocation virtualLocation, CancellationToken cancellationToken)
        {
            try
            {
                var sectionMetadatas = ImmutableList.Create(SectionMetadata.Create("ipsec_servers"));
                var sections = await _serviceDiscoverySource
                    .QuerySections(virtualLocation, sectionMetadatas, cancellationToken)
                    .ConfigureAwait(false);
                return sections.Find("ipsec_servers");
            }
            catch (ServiceDiscoveryException e)
            {
                // Discovery failures become a null section, which yields an empty domain list
                // rather than an exception here.
                Logger.Trace(e, "Unable to fetch section ipsec_servers");
                return null;
            }
        }

        private sealed class ServerDomains : IServerDomains, IEquatable<Section>
        {
            private readonly Section? _serversSection;
            private readonly IReadOnlyList<string> _rotatedServerDomains;
            private int _index;

            public ServerDomains(Section? section)
            {
                _serversSection = section;
                // Shuffle then Take fixes the order once per instance, so callers of the same
                // instance cycle through the same few domains.
                _rotatedServerDomains = ExtractIPSecServers(section).Shuffle().Take(RotationCount).ToReadOnlyList();
                _index = 0;
            }

            public Common.Data.DynamicBag ConfigData
            {
                get
                {
                    var configData = new Common.Data.DynamicBag();
                    if (_serversSection != null)
                    {
                        // The bag holds one pair keyed by the section's metadata key with the
                        // section's object as value, or is empty when there is no section.
                        configData.Add(new KeyValuePair<string, object?>(_serversSection.Metadata.Key,
                            _serversSection.ExtractObject()));
                    }

                    return configData;
                }
            }

            private static IReadOnlyList<string> ExtractIPSecServers(Section? section)
            {
                if (section == null)
                {
                    Logger.Trace("Unable to fetch section ipsec_servers");
                    return new string[0];
                }
                if (section.ValueType != JTokenType.Object)
                {
                    Logger.Trace("No values for section ipsec_servers");
                    return new string[0];
                }

                var json = section.ExtractObject();

                // Expects an object whose "domains" property is a string array; a missing property
                // gives an empty list.
                var jsonDomains = json?["domains"];
                return jsonDomains?.ToObject<IReadOnlyList<string>>() ?? new string[0];
            }

            public bool Equals(Section? other)
            {
                // Two null sections count as equal, so a location that keeps failing reuses the
                // same empty instance.
                if (ReferenceEquals(_serversSection, other))
                    return true;

                if (_serversSection == null)
                    return false;

                if (other == null)
                    return false;

                return JToken.EqualityComparer.Equals(_serversSection.ExtractObject(), other.ExtractObject());
            }

            public string GetNextDomain()
            {
                if (_rotatedServerDomains.Count == 0)
                {
                    throw new VpnException("Virtual location is unavailable.");
                }

                // The index grows by one per call and wraps by modulo; e.g. with two domains A and
                // B, calls return A, B, A, B.
                return _rotatedServerDomains[_index++ % _rotatedServerDomains.Count];
            }
        }
    }
}
