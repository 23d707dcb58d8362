/*
 * Wraps a populated Hydra configuration JSON object together with the service discovery sections
 * it came from, a section validator and an RPC timeout. Callers edit the JSON in place through
 * AuthorizationString and SetBypassDomains. They check the sections with Validate, export section
 * metadata with CreateServiceDiscoveryContent, and serialise the JSON with ToString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.ServiceDiscovery;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraConfiguration
    {
        public HydraConfiguration([NotNull] JObject template, [NotNull] ICollection<Section> source, [NotNull] IHydraConfigurationValidator configurationValidator, TimeSpan rpcTimeout)
        {
            Check.NotNull(template, nameof(template));
            Check.NotNull(source, nameof(source));
            Check.NotNull(configurationValidator, nameof(configurationValidator));

            Template = template;
            Source = source;
            ConfigurationValidator = configurationValidator;
            RpcTimeout = rpcTimeout;
        }

        public TimeSpan RpcTimeout { get; }

        public string AuthorizationString
        {
            // Reads auth_string from the transport object. A missing key or a JSON null yields an
            // empty string rather than null.
            get => HydraTemplate.GetTransportObject(Template)[AuthorizationStringKey]?.Value<string>() ?? string.Empty;
            // Writes into the template itself, so the value appears in later ToString output.
            set => HydraTemplate.GetTransportObject(Template)[AuthorizationStringKey] = value;
        }

        private JObject Template { get; }

        private ICollection<Section> Source { get; }

        private IHydraConfigurationValidator ConfigurationValidator { get; }

        public void SetBypassDomains(ICollection<string> domains)
        {
            Check.NotNull(domains, nameof(domains));
            // If the template has no DNS proxy rules array, the domains are ignored without error.
            // Otherwise each domain is appended as an object of the form {"bypass": domain}, and
            // duplicates are not filtered.
            var dnsProxyRulesArray = HydraTemplate.GetDnsProxyRulesArray(Template);

            // ReSharper disable once UseNullPropagationWhenPossible
            if (dnsProxyRulesArray != null)
            {
                foreach (var domain in domains)
                {
                    var rule = JToken.FromObject(new {bypass=domain});
                    dnsProxyRulesArray.Add(rule);
                }
            }
        }

        [SuppressMessage("ReSharper", "UseObjectOrCollectionInitializer")]
        public DynamicBag CreateServiceDiscoveryContent()
        {
            var content = new DynamicBag();

            foreach (var section in Source)
            {
                // Each key comes from a section's metadata, and each value is that metadata as a
                // JSON token, not the section content.
                content[section.Metadata.Key] = section.Metadata.AsToken();
            }

            return content;
        }

        public void Validate()
        {
            foreach (var section in Source)
            {
                // Stops at the first section the validator rejects, and the exception names that
                // section's key.
                if (!ConfigurationValidator.ValidateSection(section))
                {
                    throw new VpnConfigurationException(string.Format(CultureInfo.InvariantCulture,"Invalid SD configuration section:{0}",section.Metadata.Key));
                }
            }
        }

        public string ToString(bool prettyPrint)
        {
            // Output is indented when prettyPrint is true and on a single line otherwise.
            return Template.ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        private const string AuthorizationStringKey = "auth_string";
    }
}
