/*
 * Checks service-discovery configuration sections before they are used. Each section is routed by
 * its metadata key, compared case-insensitively, to a registered check, and a key with no check
 * passes without inspection. Only "routes" has a check. It requires a JSON object whose server
 * lists are all non-empty, and each server must give ips or a domain and a non-empty sni_tag. One
 * bad server makes the whole section invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections.Immutable;
using Foundation.Annotations;
using Foundation.ServiceDiscovery;
using Newtonsoft.Json.Linq;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraConfigurationValidator : IHydraConfigurationValidator
    {
        /// <summary>
        /// Maps a section key to its check. It is built once in the constructor with an ordinal
        /// ignore-case comparer, so "Routes" and "ROUTES" both reach ValidateRoutes.
        /// </summary>
        private readonly IImmutableDictionary<string, Func<Section, bool>> _validators;

        /// <summary>
        /// Used for any key not in the map; it accepts the section without looking at it.
        /// </summary>
        [NotNull]
        private static readonly Func<Section, bool> DefaultValidator = _ => true;

        public HydraConfigurationValidator()
        {
            _validators = new[] {
                new KeyValuePair<string, Func<Section, bool>>("routes", ValidateRoutes)
            }.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
        }

        public bool ValidateSection(Section section)
        {
            Check.NotNull(section, nameof(section));

            return _validators.GetValueOrDefault(section.Metadata.Key, DefaultValidator)(section);
        }

        private bool ValidateRoutes(Section section)
        {
            var token = section.ExtractObject();
            // Rejects anything other than a JSON object at the top level, such as an array or a
            // plain value.
            if (!(token is JObject))
            {
                return false;
            }

            var serverContainers = token.SelectTokens("$...servers").ToArray();
            // If nothing matches the path, the section fails. It also fails if any matched
            // container has no children, such as an empty server list.
            if (serverContainers.Length == 0 || !serverContainers.All(t => t.HasValues))
            {
                return false;
            }

            foreach (var serverList in serverContainers)
            {
                foreach (var server in serverList)
                {
                    var ipTokens = server["ips"];
                    var domainToken = server["domain"];
                    var sniTagToken = server["sni_tag"];

                    // A server needs at least one of "ips" or "domain", and always a non-empty
                    // "sni_tag" (a list, or a single string).
                    if (ipTokens == null && domainToken == null)
                    {
                        return false;
                    }

                    // A string sni_tag must be non-empty. Any other form must have children, so an
                    // empty array fails.
                    if (sniTagToken == null || (sniTagToken is JValue ? string.IsNullOrEmpty(sniTagToken.ToObject<string>()) : !sniTagToken.HasValues))
                    {
                        return false;
                    }

                    if (ipTokens != null)
                    {
                        // An ips value that is present but has no entries fails, and so does a
                        // plain value rather than a list.
                        if (!ipTokens.HasValues)
                        {
                            return false;
                        }

                        var ipStrings = ipTokens.Select(t => t.ToObject<string>());
                        foreach (var ipString in ipStrings)
                        {
                            // Each address must parse as IPv4 or IPv6; one bad entry rejects the
                            // whole section.
                            if (string.IsNullOrWhiteSpace(ipString) || !IPAddress.TryParse(ipString, out _))
                            {
                                return false;
                            }
                        }
                    }

                    // The domain only has to be non-blank; it is not checked any further.
                    if (domainToken != null && string.IsNullOrWhiteSpace(domainToken.ToObject<string>()))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
