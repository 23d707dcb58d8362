/*
 * Builds a HydraConfiguration for a VPN location from service discovery data. Create first queries
 * only the template section, gathers the names the template refers to, and fetches the missing
 * ones in a second round. It then deduplicates sections by key, turns them into a symbol table
 * with device and version values added, and substitutes them into the template. Only the sections
 * the template used, plus the template, are kept with the populated JSON and an RPC timeout taken
 * from experiments data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Extensions;
using Foundation.Common.Vpn;
using Foundation.Sdk;
using Foundation.ServiceDiscovery;
using Foundation.ServiceDiscovery.Experiments;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraConfigurationFactory : IHydraConfigurationFactory
    {
        public HydraConfigurationFactory(
            [NotNull] IProductInstance product,
            [NotNull] IServiceDiscoverySource serviceDiscoverySource,
            [NotNull] IHydraConfigurationValidator configurationValidator,
            IServiceConfigurationDiscoverer<ExperimentsData> experimentsDiscoverer)
        {
            Check.NotNull(product, nameof(product));
            Check.NotNull(serviceDiscoverySource, nameof(serviceDiscoverySource));
            Check.NotNull(configurationValidator, nameof(configurationValidator));
            Check.NotNull(experimentsDiscoverer, nameof(experimentsDiscoverer));

            _product = product;
            _serviceDiscoverySource = serviceDiscoverySource;
            _configurationValidator = configurationValidator;
            _experimentsDiscoverer = experimentsDiscoverer;
        }

        public async Task<HydraConfiguration> Create(VpnLocation location, CancellationToken cancellationToken)
        {
            Check.NotNull(location, nameof(location));

            var sectionMetadata = new List<SectionMetadata>
            {
                SectionMetadata.Create("template")
            };

            ICollection<Section> sections;
            Section template;
            JToken templateObject;
            Dictionary<string, JToken> symbols;
            try
            {
                // The first round requests only the template, because its references decide what
                // else to fetch.
                sections =
                    await _serviceDiscoverySource.QuerySections(location, sectionMetadata, cancellationToken);
                template = sections.Find("template");
                if (template == null)
                {
                    throw new VpnException("Failed to get Hydra configuration template.");
                }

                templateObject = template.ExtractObject();
                // A template that is not an object, such as an array, fails with a VpnException
                // naming the token type.
                if (templateObject.Type != JTokenType.Object)
                {
                    throw new VpnException(string.Format(CultureInfo.InvariantCulture,
                        "Hydra configuration template token has invalid type ({0}).", templateObject.Type));
                }

                var templateAsObject = (JObject)templateObject;

                // The guard skips serialising the template when trace logging is off.
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "Template = {0}",
                        templateAsObject.ToString(Formatting.None));
                }

                sectionMetadata = new List<SectionMetadata>();

                foreach (var reference in HydraTemplate.GatherReferences(templateAsObject))
                {
                    // Only references not already returned are queried again. An empty list skips
                    // the second round.
                    if (sections.Find(reference) == null)
                    {
                        sectionMetadata.Add(SectionMetadata.Create(reference));
                    }
                }

                if (sectionMetadata.Count > 0)
                {
                    // Copies into a new list rather than adding to the collection returned by the
                    // first query.
                    var allSections = new List<Section>(sections);
                    allSections.AddRange(await _serviceDiscoverySource.QuerySections(location, sectionMetadata,
                        cancellationToken));
                    sections = allSections;
                }

                // Keys are compared ignoring case, and the section with the latest GeneratedAt
                // wins. For keys "Geo" and "geo", only the newer of the two is kept.
                var sourceSections = sections
                    .GroupBy(x => x.Metadata.Key, x => x, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.OrderByDescending(y => y.Metadata.GeneratedAt).First())
                    .ToArray();

                // Grouping has already made keys unique ignoring case, so ToDictionary cannot meet
                // a duplicate. The Add calls below throw ArgumentException if a section key is
                // exactly device_hash or app_version.
                symbols = sourceSections.ToDictionary(x => x.Metadata.Key, x => x.ExtractObject());

                symbols.Add("device_hash", new JValue(_product.DeviceHash.Value));
                symbols.Add("app_version", new JValue(_product.Version.ToAppVersionInt32()));

                var (configuration, inUseSections) = HydraTemplate.Populate(templateAsObject, symbols);
                // Added so the template section is kept alongside the sections that Populate
                // reports as used.
                inUseSections.Add("template");

                var usedSections = inUseSections
                    .Select(x => sourceSections.Find(x)).ToList();

                // Experiments data is read last, and its Hydra RPC timeout becomes the
                // configuration's RpcTimeout.
                var experimentsData = await _experimentsDiscoverer.QueryConfigurationAsync(cancellationToken).ConfigureAwait(false);
                return new HydraConfiguration(configuration, usedSections, _configurationValidator,
                    experimentsData.HydraRpcExperiment.Timeout);
            }
            catch (ServiceDiscoveryException exception)
            {
                // Only ServiceDiscoveryException is wrapped. VpnException from the checks above
                // and any other errors propagate unchanged.
                Logger.Fatal(exception, "Failed to create configuration template.");
                throw new VpnException("Failed to create configuration template.", exception);
            }
        }

        private readonly IProductInstance _product;
        private readonly IServiceDiscoverySource _serviceDiscoverySource;
        private readonly IHydraConfigurationValidator _configurationValidator;
        private readonly IServiceConfigurationDiscoverer<ExperimentsData> _experimentsDiscoverer;

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    }
}
