using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Foundation.Annotations;
using Newtonsoft.Json.Linq;

namespace Foundation.Vpn.Hydra
{
    /// <summary>
    /// The service-discovery template of a Hydra configuration: string values "$name" are symbols
    /// (device_hash, app_version, …) and "#name" references to sections, each replaced by the value
    /// of that name. The transport settings are modules.tranceport; the DNS proxy's rules
    /// modules.viper.dns-proxy.proxy-rules.
    /// </summary>
    internal static class HydraTemplate
    {
        private const char SymbolPrefix = '$';
        private const char SectionPrefix = '#';

        /// <summary>modules.tranceport; VpnConfigurationException when the template has none.</summary>
        public static JObject GetTransportObject([NotNull] JObject template)
        {
            Check.NotNull(template, nameof(template));
            return template["modules"]?["tranceport"] as JObject ??
                   throw new VpnConfigurationException("The Hydra configuration has no transport (modules.tranceport).");
        }

        /// <summary>modules.viper.dns-proxy.proxy-rules, or null.</summary>
        public static JArray GetDnsProxyRulesArray([NotNull] JObject template)
        {
            Check.NotNull(template, nameof(template));
            return template["modules"]?["viper"]?["dns-proxy"]?["proxy-rules"] as JArray;
        }

        /// <summary>The sections the template references, each once.</summary>
        public static IEnumerable<string> GatherReferences([NotNull] JObject template)
        {
            Check.NotNull(template, nameof(template));
            return Placeholders(template).Where(x => x.Prefix == SectionPrefix).Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A copy of the template with its placeholders replaced by the values of those names, and
        /// the sections it took. A symbol with no value stays as it is; a section with none is a
        /// VpnConfigurationException.
        /// </summary>
        public static (JObject configuration, ICollection<string> inUseSections) Populate([NotNull] JObject template, [NotNull] Dictionary<string, JToken> symbols)
        {
            Check.NotNull(template, nameof(template));
            Check.NotNull(symbols, nameof(symbols));

            var values = new Dictionary<string, JToken>(symbols, StringComparer.OrdinalIgnoreCase);
            var configuration = (JObject) template.DeepClone();
            var inUse = new List<string>();
            foreach (var (value, prefix, name) in Placeholders(configuration).ToList())
            {
                if (!values.TryGetValue(name, out var replacement) || replacement == null)
                {
                    if (prefix == SectionPrefix)
                    {
                        throw new VpnConfigurationException(string.Format(CultureInfo.InvariantCulture, "The Hydra template references section '{0}', which service discovery did not serve.", name));
                    }

                    continue;
                }

                value.Replace(replacement.DeepClone());
                if (prefix == SectionPrefix && !inUse.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    inUse.Add(name);
                }
            }

            return (configuration, inUse);
        }

        private static IEnumerable<(JValue Value, char Prefix, string Name)> Placeholders(JContainer root) =>
            root.DescendantsAndSelf()
                .OfType<JValue>()
                .Where(x => x.Type == JTokenType.String)
                .Select(x => (Value: x, Text: (string) x.Value))
                .Where(x => x.Text.Length > 1 && (x.Text[0] == SymbolPrefix || x.Text[0] == SectionPrefix))
                .Select(x => (x.Value, x.Text[0], x.Text.Substring(1)));
    }
}
