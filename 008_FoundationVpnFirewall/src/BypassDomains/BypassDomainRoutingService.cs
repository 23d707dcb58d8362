/*
 * Adds bypass routes for the addresses that DNS answers give for names under a configured domain
 * list, and deletes them again when the list changes or everything is cleaned. TryAddBypassRoutes
 * checks an answered name against the current list and asks the route service for one route per
 * address, recording each successful route under that name in a lock-guarded collection.
 * InvalidateDomains replaces the list and deletes the recorded routes of names it no longer
 * covers. CleanAllRoutes and Dispose delete every recorded route.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using Foundation.Annotations;
using NLog;

namespace Foundation.Vpn.Firewall.BypassDomains
{
    internal sealed class BypassDomainRoutingService : IBypassDomainRoutingService, IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IBypassRouteService _bypassRouteService;
        /// <summary>
        /// Maps each answered name to the addresses whose route was added successfully; later
        /// deletions use only what is recorded here.
        /// </summary>
        private readonly ResolvedDomainsCollection _resolvedDomains;
        private readonly object _resolvedDomainsLock;

        /// <summary>
        /// Starts empty, so no name matches and no route is added before the first
        /// InvalidateDomains call.
        /// </summary>
        private ImmutableHashSet<string> _currentDomainsToBypass;

        public BypassDomainRoutingService([NotNull] IBypassRouteService bypassRouteService)
        {
            Check.NotNull(bypassRouteService, "bypassRouteService");

            _bypassRouteService = bypassRouteService;
            _resolvedDomains = new ResolvedDomainsCollection();
            _resolvedDomainsLock = new object();
            _currentDomainsToBypass = ImmutableHashSet<string>.Empty;
        }

        public bool TryAddBypassRoutes(string domain, IEnumerable<IPAddress> addresses)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0} for {1}", "TryAddBypassRoutes", domain);
            // A name matches when it equals a listed entry or is a subdomain of one, judged by
            // IsSameOrSubdomain.
            if (_currentDomainsToBypass.Any(domainToBypass => IsSameOrSubdomain(domain, domainToBypass)))
            {
                foreach (var address in addresses)
                {
                    Logger.Info(CultureInfo.InvariantCulture, "Adding bypass route for {0}: {1}", domain, address);
                    var succeeded = _bypassRouteService.AddBypassRoute(address);
                    // Failed additions are not recorded, so they are never deleted later; the
                    // method still returns true for a matching name even if every addition failed.
                    if (succeeded)
                    {
                        lock (_resolvedDomainsLock)
                        {
                            _resolvedDomains.Add(domain, address);
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Suffix match on a label boundary: with entry example.com, a.example.com gives prefix
        /// length 13 - 11 = 2 and domain[1] is '.', so true; badexample.com gives 3 and domain[2]
        /// is 'd', so false. An entry starting with '.', such as .example.com, accepts any name
        /// ending with it.
        /// </summary>
        private static bool IsSameOrSubdomain(string domain, string domainToBypass)
        {
            if (!domain.EndsWith(domainToBypass, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var prefixLength = domain.Length - domainToBypass.Length;
            return prefixLength == 0
                   || domainToBypass.StartsWith(".", StringComparison.Ordinal)
                   || domain[prefixLength - 1] == '.';
        }

        public void InvalidateDomains(IEnumerable<string> newDomainsToBypass)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "InvalidateDomains");

            _currentDomainsToBypass = ImmutableHashSet.ToImmutableHashSet(newDomainsToBypass, StringComparer.OrdinalIgnoreCase);

            // Routes are recorded under the answered name, so every recorded name the new list no
            // longer covers (a removed entry or a subdomain of one) loses its routes.
            var removedDomains = _resolvedDomains.Domains.Where(domain => !_currentDomainsToBypass.Any(x => IsSameOrSubdomain(domain, x)));
            lock (_resolvedDomainsLock)
            {
                foreach (var removedDomain in removedDomains)
                {
                    foreach (var address in _resolvedDomains.GetAddresses(removedDomain))
                    {
                        Logger.Info(CultureInfo.InvariantCulture, "Deleting bypass route for {0}: {1}", removedDomain, address);
                        _bypassRouteService.DeleteBypassRoute(address);
                    }

                    _resolvedDomains.Remove(removedDomain);
                }
            }
        }

        public void CleanAllRoutes()
        {
            Logger.Trace(CultureInfo.InvariantCulture, "CleanAllRoutes");

            lock (_resolvedDomainsLock)
            {
                // Iterating the collection itself visits every recorded address under every name,
                // so each one's route is deleted before the collection is emptied.
                foreach (var address in _resolvedDomains)
                {
                    _bypassRouteService.DeleteBypassRoute(address);
                }

                _resolvedDomains.Clear();
            }
        }

        public void Dispose()
        {
            CleanAllRoutes();
        }
    }
}
